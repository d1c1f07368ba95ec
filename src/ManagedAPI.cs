using System;
using System.Windows.Forms;
using ManagedAPINS.ManagedAPIRequests;
using Newtonsoft.Json;

namespace ManagedAPINS
{
    /// <summary>
    /// The entry points that the native client calls: requests and replies travel as JSON.
    /// </summary>
    public static class ManagedAPI
    {
        public static Action<string, string> logCallback;
        public static Action<enumIconState, string, bool> iconStateCallback;

        public static void log_native(string level, string msg)
        {
            logCallback?.Invoke(level, msg);
        }

        public static void SetIconState(enumIconState state, string msg, bool b)
        {
            iconStateCallback?.Invoke(state, msg, b);
        }

        public static void setGlobalUploadParameters(string json)
        {
            WebUtils.setGlobalUploadParameters(JsonConvert.DeserializeObject<globalUploadParameters>(json));
        }

        public static string AzureUpload(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.AzureUpload(JsonConvert.DeserializeObject<azureUpload>(json)));
        }

        public static string HttpUpload(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.HttpUpload(JsonConvert.DeserializeObject<httpUpload>(json)));
        }

        public static string DownloadFile(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.DownloadFile(JsonConvert.DeserializeObject<downloadFile>(json)));
        }

        public static string SendWebServiceRequest(string json)
        {
            return JsonConvert.SerializeObject(WebUtils.SendWebServiceRequest(JsonConvert.DeserializeObject<sendWebServiceRequest>(json)));
        }

        public static bool CheckAndFixHostFile()
        {
            return Troubleshooting.CheckAndFixHostFile(msg => MessageBox.Show(msg));
        }
    }
}
