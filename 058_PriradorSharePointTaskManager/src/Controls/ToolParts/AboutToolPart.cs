using System.Collections.Generic;
using System.Xml.Serialization;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts
{
	/// <summary>
	/// Класс для задания свойств внешнего вебпарта
	/// Отображает диалог "О программе"
	/// </summary>
	internal class AboutToolPart : SPEditorPart
	{
		// Поля
		private System.Collections.Generic.Dictionary<string, object> _propertyValues;
		/// <summary>
		/// The template control is found again later by its ID "PropertiesTemplate".
		/// </summary>
		private ToolPartTemplateBase _templateToolPart;
		public string ToolPartTemplateUrl
		{
			get
			{
				return "AboutToolPartTemplate.ascx";
			}
		}

		// Конструкторы
		/// <summary>
		/// Конструктор класса
		/// </summary>
		/// <param name="id"></param>
		/// <param name="title"></param>
		public AboutToolPart(string id, string title)
		: base(id, title)
		{
		}

		/// <summary>
		/// Created empty on first use and never filled, so the about template always gets an empty
		/// dictionary.
		/// </summary>
		public virtual Dictionary<string, object> Properties
		{
			get
			{
				if (_propertyValues == null)
				{
					_propertyValues = new Dictionary<string, object>();
				}

				return _propertyValues;
			}
		}

		// Методы
		/// <summary>
		/// Подтверждаем внесенные в диалоге "О программе" значения
		/// </summary>
		/// <returns></returns>
		public override bool ApplyChanges()
		{
			// Nothing is written back to the web part; the dialog is read only and always reports
			// success.
			this.EnsureChildControls();

			return true;
		}

		public override void SyncChanges()
		{
			this.EnsureChildControls();
		}

		/// <summary>
		/// Проверка наличия дочерних элементов или их создание
		/// </summary>
		protected override void CreateChildControls()
		{
			// Создание экземпляра класса на ссылку к дочернему элементу
			base.CreateChildControls();

			// The file name is joined onto the template folder; a missing file makes LoadControl
			// throw.
			_templateToolPart = (ToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/15/Prirador.SharePoint.TaskManager/{0}", ToolPartTemplateUrl));
			// ApplyChanges in the sibling parts finds the template by this ID, so it must not
			// change.
			this._templateToolPart.ID = "PropertiesTemplate";
			_templateToolPart.LoadProperties(this.Properties);

			// добавление дочернего элемента в конечный
			this.ControlPanel.Controls.Add(_templateToolPart);
		}
	}
}
