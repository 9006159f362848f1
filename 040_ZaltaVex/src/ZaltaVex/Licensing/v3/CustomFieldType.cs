/*
 * Custom field kinds; the values skip 3 and then jump to 4, 5 and 16.
 */
namespace ZaltaVex.Licensing.v3 {
	internal enum CustomFieldType { 
    Text, 
    MultiLine, 
    Checkbox, 
    Header = 4, 
    Password = 5, 
    Custom = 16,
	}
}
