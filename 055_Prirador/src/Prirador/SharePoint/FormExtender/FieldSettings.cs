using System;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace Prirador.SharePoint.FormExtender
{
	/// <summary>
	/// Представляет объект, описывающий настройки поля при отображении
	/// </summary>
	public class FieldSettings
	{
		#region Properties

		/// <summary>
		/// Every property is set only through the constructor or its setter, and nothing here
		/// checks a value, so null strings pass through unchanged.
		/// </summary>
		public String FN
		{
			get;
			set;
		}

		/// <summary>
		/// Получает значение, указывающее, каким должен быть заголовок поля
		/// </summary>
		public String TN
		{
			get;
			set;
		}

		/// <summary>
		/// Получает значение, указывающее, какой подсказкой должно быть описано данное поле
		/// </summary>
		public String TT
		{
			get;
			set;
		}

		/// <summary>
		/// Получает значение, указывающее, какая позиция должна быть отображена по умолчанию, если для полей типа [Выбор] и [Множественный Выбор] вариант по умолчанию не определен
		/// </summary>
		public bool RDP
		{
			// Applies only to choice and multi-choice fields that have no default value defined.
			get;
			set;
		}

		/// <summary>
		/// Получает значение, указывающее, является ли данное поле валидируемым
		/// </summary>
		public bool VFV
		{
			get;
			set;
		}

		/// <summary>
		/// No meaning or check is attached in this class; the value is only stored.
		/// </summary>
		public bool NFV
		{
			get;
			set;
		}

		/// <summary>
		/// No meaning or check is attached in this class; the value is only stored.
		/// </summary>
		public bool EFV
		{
			get;
			set;
		}

		/// <summary>
		/// Получает значение, указывающее, является ли данное поле отображаемым на странице создания
		/// </summary>
		public bool UAC
		{
			get;
			set;
		}

		/// <summary>
		/// Получает значение, указывающее, является ли данное поле отображаемым на странице редактирования
		/// </summary>
		public bool UAS
		{
			get;
			set;
		}

		public string ACLWU
		{
			get;
			set;
		}

		public string ACLI
		{
			get;
			set;
		}

		public string ACFI
		{
			get;
			set;
		}

		/// <summary>
		/// No meaning or check is attached in this class; the value is only stored.
		/// </summary>
		public bool UTFV
		{
			get;
			set;
		}

		public string TFVM
		{
			get;
			set;
		}

		public string TFVRE
		{
			get;
			set;
		}

		public String RIT
		{
			get;
			set;
		}

		public bool SOAI
		{
			get;
			set;
		}

		public String FLW
		{
			get;
			set;
		}

		public String FVW
		{
			get;
			set;
		}

		public String EFVJS
		{
			get;
			set;
		}

		public String NFVJS
		{
			get;
			set;
		}

		#endregion

		#region Constructor
		/// <summary>
		/// Создает новый экземпляр <see cref="FieldSettings"/>
		/// </summary>
		public FieldSettings(String FN,
							 String TN,
							 String TT,
							 bool RDP,
							 bool VFV,
							 bool NFV,
							 bool EFV,
							 bool UAC,
							 bool UAS,
							 string ACLWU,
							 string ACLI,
							 string ACFI,
							 bool UTFV,
							 string TFVM,
							 string TFVRE,
							 String RIT,
							 bool SOAI,
							 String FLW,
							 String FVW,
							 String EFVJS,
							 String NFVJS)
		{
			// Constructor arguments are stored in the order declared; two same-typed arguments
			// passed in swapped positions still compile, so callers must keep the order.
			this.FN = FN;
			this.TN = TN;
			this.TT = TT;
			this.RDP = RDP;
			this.VFV = VFV;
			this.NFV = NFV;
			this.EFV = EFV;
			this.UAC = UAC;
			this.UAS = UAS;
			this.ACLWU = ACLWU;
			this.ACLI = ACLI;
			this.ACFI = ACFI;
			this.UTFV = UTFV;
			this.TFVM = TFVM;
			this.TFVRE = TFVRE;
			this.RIT = RIT;
			this.SOAI = SOAI;
			this.FLW = FLW;
			this.FVW = FVW;
			this.EFVJS = EFVJS;
			this.NFVJS = NFVJS;
		}
		#endregion
	}
}
