// Stand-in for MaterialDesignThemes, which no registry serves: only the members MercuDyn's client
// uses. Maps the XAML namespace URI that the client's XAML declares (materialDesign) to the
// stand-in's CLR namespace.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
