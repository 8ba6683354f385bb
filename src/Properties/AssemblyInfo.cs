using System.Windows.Markup;

// SaveSmartIcon writes the Calc, MCalc and EnumCalc resources under this XML namespace.
[assembly: XmlnsDefinition("http://localhost/pfs", "IconCtrl")]
