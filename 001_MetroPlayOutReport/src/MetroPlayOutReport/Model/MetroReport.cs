/*
 * Holds a report host's URL and port, raises PropertyChanged when they are set, and fetches report
 * XML from that host through a GetReportMethod instance. GetReportXml logs failures and swallows
 * them, while GetReportXmlAsync lets them reach the caller; both build the target address with
 * GetHost.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using MetroPlayOutReport.Properties;

namespace MetroPlayOutReport.Model
{
    [Serializable]
    public class MetroReport
    {
        private string url = "http://localhost";

        [XmlIgnore]
        protected GetReportMethod getReportMethod = new GetReportMethod();

        private int port = 4443;

        public string Url
        {
            get { return url; }
            set
            {
                // The event fires only when the URL actually changes, while the Port setter raises
                // it on every assignment.
                if (url != value)
                {
                    url = value;
                    OnPropertyChanged("Url");
                }
            }
        }

        public int Port
        {
            get { return port; }
            set
            {
                port = value;
                OnPropertyChanged("Port");
            }
        }

        public MetroReport() { }

        public MetroReport(string url, int port)
        {
            this.Url = url;
            this.Port = port;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        public string GetReportXml()
        {
            var ret = string.Empty;

            try
            {
                Logger.Info("GetReport from host='" + this.GetHost() + "'");
                ret = getReportMethod.RequestGet(this.GetHost());
            }
            catch (Exception ex)
            {
                // A failed request is logged, and the method returns the empty string that ret was
                // initialised with.
                Logger.Error("GetReport failed", ex);
            }

            return ret;
        }

        public async Task<string> GetReportXmlAsync(CancellationToken cancelation)
        {
            Logger.Info("GetReport from host='" + this.GetHost() + "'");
            // Unlike GetReportXml, any exception from the request propagates to the awaiting
            // caller.
            return await getReportMethod.RequestGetAsync(this.GetHost(), cancelation);
        }

        public string GetHost()
        {
            var port = this.Port == 80 ? "" : string.Format(":{0}", this.Port);
            return this.Url + port;
        }

        public override string ToString()
        {
            return this.GetHost() ?? "";
        }
    }
}
