/*
 * Result of validating the bulk-edit form; it starts valid, with no error.
 */
namespace Prirador.SharePoint.BulkEdit
{
    public class ValidateResult
    {
		public bool IsValid { get; set; }
        public string Field { get; set; }
		public string Error { get; set; }

        public ValidateResult() {
			IsValid = true;
		}

    }
}
