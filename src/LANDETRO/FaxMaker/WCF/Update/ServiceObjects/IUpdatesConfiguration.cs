using LANDETRO.FaxMaker.Settings;
using System;
using System.ServiceModel;

namespace LANDETRO.FaxMaker.WCF.Update.ServiceObjects
{
    /// <summary>
    /// Contract of the Update Settings service
    /// </summary>
    [ServiceContract]
    public interface IUpdatesConfiguration : IDisposable
    {
        [OperationContract]
        UpdatesConfiguration GetUpdateSettings(bool includeUpdateEntries = false);

        [OperationContract]
        bool SaveUpdateSettings(UpdatesConfiguration updateSettings);
    }

    /// <summary>
    /// Contract of the update scheduler service
    /// </summary>
    [ServiceContract]
    public interface IUpdateScheduler
    {
        [OperationContract]
        void CalculateNextJobRun();
    }
}
