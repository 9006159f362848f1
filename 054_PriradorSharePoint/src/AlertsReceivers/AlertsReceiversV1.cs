// 018's shared alert classes, built once in 018 (referenced under the alias v1) and used here by their plain names.
extern alias v1;
global using AlertIdUtilities = v1::Prirador.SharePoint.AlertsReceivers.AlertIdUtilities;
global using PriradorTraceProvider = v1::Prirador.SharePoint.AlertsReceivers.PriradorTraceProvider;
global using SharePointTraceProvider = v1::Prirador.SharePoint.AlertsReceivers.SharePointTraceProvider;
