namespace Prirador.CA.WLM.Jobs
{
    /// <summary>
    /// The Central Administration jobs, one per CentralAdminJob subclass (GetJobFromEnum). The callers' other names:
    /// Tasks.DeleteNotActivePRC and JobType.SubscriptionInfoJob (Subscription), Tasks.ActivationReminder and
    /// JobDefinitionCollection.Notification (Notification), Tasks.UpdateSPSolutiosnProperties and JobType.LicenseInfoJob
    /// (OneLicense), Tasks.SendProductsReport and JobType.ProductsInfoJob (NewVersionNotification).
    /// </summary>
    internal enum EJobType
    {
        Subscription,
        Notification,
        OneLicense,
        NewVersionNotification
    }
}
