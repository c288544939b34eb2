using System;
using System.ComponentModel;
using System.Threading;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Torvonix.Setup.UpdateService
{
    /// <summary>
    /// Client of the update web service, as a web reference to it generates one.
    /// </summary>
    [WebServiceBinding(Name = "UpdateSoap", Namespace = "http://tempuri.org/")]
    public class Update : SoapHttpClientProtocol
    {
        private SendOrPostCallback FindUpdateOperationCompleted;

        public Update()
        {
            Url = Properties.Settings.Default.LordeLor_UpdateService_Update;
        }

        public event FindUpdateCompletedEventHandler FindUpdateCompleted;

        [SoapDocumentMethod("http://tempuri.org/FindUpdate", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public UpdateInfo FindUpdate(string locale, string version, bool acceptBeta, bool installServer)
        {
            object[] results = Invoke("FindUpdate", new object[] { locale, version, acceptBeta, installServer });
            return (UpdateInfo)results[0];
        }

        public void FindUpdateAsync(string locale, string version, bool acceptBeta, bool installServer)
        {
            if (FindUpdateOperationCompleted == null)
                FindUpdateOperationCompleted = new SendOrPostCallback(OnFindUpdateOperationCompleted);
            InvokeAsync("FindUpdate", new object[] { locale, version, acceptBeta, installServer }, FindUpdateOperationCompleted, null);
        }

        private void OnFindUpdateOperationCompleted(object arg)
        {
            if (FindUpdateCompleted != null)
            {
                InvokeCompletedEventArgs args = (InvokeCompletedEventArgs)arg;
                FindUpdateCompleted(this, new FindUpdateCompletedEventArgs(args.Results, args.Error, args.Cancelled, args.UserState));
            }
        }
    }

    public delegate void FindUpdateCompletedEventHandler(object sender, FindUpdateCompletedEventArgs e);

    public class FindUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        private object[] results;

        internal FindUpdateCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public UpdateInfo Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (UpdateInfo)results[0];
            }
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class UpdateInfo
    {
        public DownloadInfo TorvonixDownload;
        public DownloadInfo FrameworkDownload;
        public DownloadInfo Database;
        public string EULA;
        public string FxVersion;
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public class DownloadInfo
    {
        public string Name;
        public string Version;
        /// <summary>In KB.</summary>
        public long Size;
        public string URL;
        public bool Isx64;

        /// <summary>Where the wizard found or put the file; not part of the service's answer.</summary>
        [XmlIgnore]
        public string LocalPath;
    }
}
