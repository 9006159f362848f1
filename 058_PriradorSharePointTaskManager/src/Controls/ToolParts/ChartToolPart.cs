using System.Collections.Generic;
using System.Xml.Serialization;
using System.Web.UI.WebControls.WebParts;
using Prirador.SharePoint.TaskManager.Controls.ToolParts.Templates;

namespace Prirador.SharePoint.TaskManager.Controls.ToolParts
{
	/// <summary>
	/// Класс для задания свойств внешнего вебпарта
	/// Отображает диалог "Настройка диаграммы Ганта"
	/// </summary>
	internal class ChartToolPart : SPEditorPart
	{
		// Поля
		private Dictionary<string, object> _propertyValues;
		/// <summary>
		/// Kept for CreateChildControls; ApplyChanges finds the control again by its ID.
		/// </summary>
		private ToolPartTemplateBase _templateToolPart;

		public string ToolPartTemplateUrl
		{
			get
			{
				return "ChartSettingsToolPartTemplate.ascx";
			}
		}

		/// <summary>
		/// Built once from the edited web part; the dictionary holds the same ViewConfig object,
		/// not a copy.
		/// </summary>
		public virtual Dictionary<string, object> Properties
		{
			get
			{
				if (this._propertyValues == null)
				{
					// The cast throws if this editor is attached to any other web part type.
					GanttWebPart webpart = (GanttWebPart)this.WebPartToEdit;
					this._propertyValues = new Dictionary<string, object>();
					this._propertyValues.Add("ViewConfig", webpart.ViewConfig);
				}

				return this._propertyValues;
			}
		}

		// Конструкторы
		/// <summary>
		/// Конструктор класса
		/// </summary>
		/// <param name="id"></param>
		/// <param name="title"></param>
		public ChartToolPart(string id, string title)
		: base(id, title)
		{
		}

		// Методы
		/// <summary>
		/// Подтверждаем внесенные в диалоге "Настройка диаграммы Ганта" значения
		/// </summary>
		/// <returns></returns>
		public override bool ApplyChanges()
		{
			this.EnsureChildControls();
			// Получаем текущий веб-парт
			GanttWebPart webpart = (GanttWebPart)this.WebPartToEdit;
			// Получаем настраиваемые поля для диаграммы
			ToolPartTemplateBase _templateToolPart = this.ControlPanel.FindControl("PropertiesTemplate") as ToolPartTemplateBase;
			// Null here means the template was not created, and the index below then throws.
			IDictionary<string, object> properties = _templateToolPart.Properties;

			// The "ViewConfig" key must be set by the template; a missing key throws
			// KeyNotFoundException.
			webpart.ViewConfig = (ViewConfig)properties["ViewConfig"];

			return true;
		}

		public override void SyncChanges()
		{
			this.EnsureChildControls();
			GanttWebPart webpart = (GanttWebPart)this.WebPartToEdit;
		}

		/// <summary>
		/// Проверка наличия дочерних элементов или их создание
		/// </summary>
		protected override void CreateChildControls()
		{
			// Создание экземпляра класса на ссылку к дочернему элементу
			base.CreateChildControls();

			// Same folder and ID as the other tool parts; only the template file differs.
			_templateToolPart = (ToolPartTemplateBase)this.Page.LoadControl(string.Format("~/_controltemplates/15/Prirador.SharePoint.TaskManager/{0}", ToolPartTemplateUrl));
			this._templateToolPart.ID = "PropertiesTemplate";
			_templateToolPart.LoadProperties(this.Properties);

			// добавление дочернего элемента в конечный
			this.ControlPanel.Controls.Add(_templateToolPart);
		}
	}
}
