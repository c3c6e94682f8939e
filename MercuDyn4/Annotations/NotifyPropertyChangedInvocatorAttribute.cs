using System;

// ReSharper disable once CheckNamespace
namespace MercuDyn4.Annotations {
	/// <summary>
	/// Indicates that the method is contained in a type that implements
	/// <see cref="System.ComponentModel.INotifyPropertyChanged"/> and that it raises the change
	/// notification for the property named by its parameter. Only read by code analysis tools.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute {
		public NotifyPropertyChangedInvocatorAttribute() { }

		public NotifyPropertyChangedInvocatorAttribute(string parameterName) {
			ParameterName = parameterName;
		}

		public string ParameterName { get; private set; }
	}
}
