/*
 * Serializable collection of objects, filled from a params array in argument order.
 */
namespace Prirador.SharePoint.FilterExpression {
	[System.Serializable]
	public class MethodElementParams : System.Collections.ObjectModel.Collection<object> {
		public MethodElementParams() { }

		public MethodElementParams(params object[] items) {
			foreach (object item in items) {
				Add(item);
			}
		}
	}
}
