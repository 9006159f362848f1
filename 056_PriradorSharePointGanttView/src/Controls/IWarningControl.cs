/*
 * Internal contract for controls that can re-read their displayed value on request.
 */
namespace Prirador.SharePoint.GanttView.Controls
{
    internal interface IWarningControl
    {
        void RefreshValue();
    }
}
