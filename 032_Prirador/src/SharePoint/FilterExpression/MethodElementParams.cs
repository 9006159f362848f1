namespace Prirador.SharePoint.FilterExpression
{
	using System;
	using System.Collections.ObjectModel;

	/// <summary>
	/// Коллекция с параметрами для новых экземпляров IMethodParser
	/// </summary>
	[Serializable]
	public class MethodElementParams : Collection<object>
	{
		/// <summary>
		/// Конструктор
		/// </summary>
		public MethodElementParams() { }

		/// <summary>
		/// Конструктор
		/// </summary>
		public MethodElementParams(params object[] paramsArr)
		{
			foreach (object param in paramsArr)
				this.Add(param);
		}
	}
}
