/*
 * Abstract limit whose own check, Evaluate, can run at once or be postponed. With DelayValidation
 * set and a non-continuation context, Validate skips Evaluate, provided the license allows events.
 * Otherwise Validate records a "<LimitId>.Validated" marker in the context and evaluates. Granted
 * evaluates only when no marker exists yet, or queues the limit through context.Delay.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Security;
using System.Windows.Forms;

namespace ZaltaVex.Licensing.v3
{
	[Serializable]
    abstract class DelayedLimit : Limit
	{
		private bool _delayValidation = false;
		public bool DelayValidation
		{
            get { return _delayValidation; }
			set 
			{
				CheckIsReadOnly();
				if (_delayValidation != value)
				{
					_delayValidation = value;
					OnChanged("DelayValidation");
				}
			}
		}

		private bool _skipDelayedIfPending = false;
		public bool SkipDelayedIfPending
		{
			get { return _skipDelayedIfPending; }
			set 
			{
				CheckIsReadOnly();
				if (_skipDelayedIfPending != value)
				{
					_skipDelayedIfPending = value;
					OnChanged("SkipDelayedIfPending");
				}
			}
		}

		protected override bool WriteXmlAttributes(XmlWriter writer, SaveMode saveMode)
		{
			if(_delayValidation)
				writer.WriteAttributeString("delayValidation", "true");
			if(_skipDelayedIfPending)
				writer.WriteAttributeString("skipDelayedIfPending", "true");
			return true;
		}

		protected override bool ReadXmlAttributes(XmlReader reader)
		{
			_delayValidation = reader.GetAttribute("delayValidation") == "true";
			_skipDelayedIfPending = reader.GetAttribute("skipDelayedIfPending") == "true";
			return true;
		}

		public override ValidationResult Validate(ValidationContext context)
		{
			if(_delayValidation && !context.IsContinuation)
			{
				// A delayed check needs event listeners to deliver its later result, so without
				// them the validation is inconclusive.
				if (!License._allowEvents)
                    return context.Inconclusive("E_DelayedWithoutListeners", this); 

				return base.Validate(context);
			}

			// Marks this limit as checked in this context so that Granted does not evaluate it a
			// second time.
			context.OtherState[LimitId + ".Validated"] = new object();

			ValidationResult result = Evaluate(context);
			if (result == ValidationResult.Valid)
				return base.Validate(context);
			return result;
		}

		public override ValidationResult Granted(ValidationContext context)
		{
			if (context.OtherState[LimitId + ".Validated"] == null)
			{
				context.OtherState[LimitId + ".Validated"] = new object();
				if (_delayValidation && !context.IsContinuation)
				{
					// The delay is skipped only when SkipDelayedIfPending is set and the license
					// already holds at least one delayed context.
					if(!SkipDelayedIfPending || License.DelayedContext == null || License.DelayedContext.Count == 0)
						context.Delay(this);
				}
				else
					return Evaluate(context);
			}
			return base.Granted(context);
		}

		protected internal abstract ValidationResult Evaluate(ValidationContext context);
	}
}
