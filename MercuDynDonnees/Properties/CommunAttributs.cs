using System;

namespace MercuDynDonnees.Properties
{
  /// <summary>This annotation is applicable to method's return value, parameter, field and property declarations, and specifies that the corresponding value
  /// can be <c>null</c> (<c>Nothing</c> in Visual Basic).</summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
  public sealed class CanBeNullAttribute : Attribute { }

/// <summary>Ensures that the marked element will not be <c>null</c> by ReSharper inspections.</summary>
[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Delegate | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Event | AttributeTargets.Field)]
public sealed class NotNullAttribute : Attribute { }
}
