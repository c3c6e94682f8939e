/*
 * Wraps an existing IIdentity, passing its name and authentication type through, reports the user
 * as authenticated whatever the wrapped identity says, and takes its roles from an identity
 * service given alongside it.
 */
using IxneRo;
using IxneRo.Identite;
using IxneRo.Interface;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace IxneRo.Identite
{
    public class AuthenticatedIdentity : IIdentity
    {
        private readonly IIdentity _identityToWrap;
        /// <summary>
        /// Public and mutable: Roles reads through it, and TestServiceIdentite reaches it via
        /// Thread.CurrentPrincipal, so a null service makes those reads throw.
        /// </summary>
        public IIdentityService ServiceIdentite;

        public string Name
        {
            get
            {
                return _identityToWrap.Name;
            }

            // The private setters only throw, so the values can only come from the wrapped
            // identity.
            private set
            {
                throw new NotSupportedException();
            }
        }

        public string AuthenticationType
        {
            get
            {
                return _identityToWrap.AuthenticationType;
            }

            private set
            {
                throw new NotSupportedException();
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return true;
            }

            private set
            {
                throw new NotSupportedException();
            }
        }

        public List<string> Roles
        {
            get
            {
                return ServiceIdentite.Roles;
            }
        }

        public AuthenticatedIdentity(IIdentity identityToWrap, IIdentityService serviceIdentite)
        {
            _identityToWrap = identityToWrap;
            ServiceIdentite = serviceIdentite;
        }
    }
}
