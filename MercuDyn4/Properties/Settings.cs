using System.Configuration;

namespace MercuDyn4.Properties
{
    /// <summary>
    /// The user settings kept by .NET's settings provider in the user's user.config.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// When true, CacheFirstAccess returns what the server sends without keeping it in the
        /// memory cache.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool NePasUtiliserCache
        {
            get => (bool)this[nameof(NePasUtiliserCache)];
            set => this[nameof(NePasUtiliserCache)] = value;
        }
    }
}
