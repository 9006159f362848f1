// Stand-in for Silverlight's System.Windows.Controls.Data.dll: the DataGrid types that XAML naming this assembly
// finds in WPF (the column templates the clients load at run time with XamlReader.Load).
using System.Runtime.CompilerServices;

[assembly: TypeForwardedTo(typeof(System.Windows.Controls.DataGridTemplateColumn))]
