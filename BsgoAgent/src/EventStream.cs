#pragma warning disable 1591

namespace BsgoAgent
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    using Patcher.WWW;

    using log4net;
    using fastJSON;

    public class EventStream
    {
        private readonly ArrayList events = new ArrayList();

        private static EventStream instance;

        private Dictionary<string, object> context;

        private static readonly ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public EventStream()
        {
        }

        public static EventStream Instance
        {
            get
            {
                return instance ?? (instance = new EventStream());
            }
        }

        private static string GetLocalIPAddress()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                // Only the first IPv4 address counts. IPv6 entries are skipped, and null means
                // none was found.
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            return null;
        }

        public void Track(Dictionary<string, object> rawEvent)
        {
            // add timestamp 
            rawEvent["time"] = this.TimestampNow;
            // This overwrites any "time" or "generator" the caller set, and it changes the
            // caller's dictionary.
            rawEvent["generator"] = "bsgo.patcher";
            this.events.Add(rawEvent);

            // Each Track call triggers a send, so a batch normally holds just this one event.
            this.SendAll();
        }

        private void SendAll()
        {
            if (this.events.Count == 0)
            {
                return;
            }

            Dictionary<string, object> batch = new Dictionary<string, object>();
            batch["context"] = this.Context;
            batch["time"] = this.TimestampNow;
            batch["events"] = this.events;

            // convert to JSON in foreground thread. data migth change later in foregroudn thread.
            string content = JSON.ToJSON(batch);
            // The list is emptied only after ToJSON, so the string handed to the task keeps this
            // batch and later Track calls start a new one.
            this.events.Clear();

            try
            {
                // not sure if its better to recreate a task or to use a fixed single background service
                // i decided to do so since i assume most of the time the eventstream is not producing events with high frequency
                new Task(() =>
                {
                    try
                    {
                        this.Upload(content);
                    }
                    catch (Exception exception)
                    {
                        logger.Error("Error while sending to EventStream", exception);
                    }
                }).Start();
            }
            catch (Exception exception)
            {
                // This only catches failures to start the task. The task itself logs those of Upload.
                logger.Error("Error while trying to send EventStream data", exception);
            }
        }

        private long TimestampNow 
        {
            get
            {
                // Whole seconds since local midnight of 1 Jan 1970. The cast drops fractions.
                return (long)((DateTime.Now - new DateTime(1970, 1, 1).ToLocalTime()).TotalSeconds);
            }
        }

        private Dictionary<string, object> Context
        {
            get
            {
                // The context is built once and cached. If no IPv4 address was found, it stays
                // without "ip" and is never looked up again.
                if (this.context != null)
                {
                    return this.context;
                }
                
                this.context = new Dictionary<string, object>();

                string ip = GetLocalIPAddress();
                if (ip != null)
                {
                    this.context.Add("ip", ip);
                }

                return this.context;
            }
        }

        private void Upload(string content)
        {
            // prepare data
            byte[] byteArray = Encoding.UTF8.GetBytes(content);

            // there are 8 eventstream loadbalancers running. it doesn't matter wich one is used
            Random rnd = new Random();
            int scalar = rnd.Next(1, 1000000);
            // scalar % 8 is 0..7, so the +1 gives machines 1..8. For example, 123456 % 8 = 0
            // selects "-01".
            int machinenumber = (scalar % 8) + 1;
            string url = "http://eventstream-829-weblog-0" + machinenumber + ".telemetry.example/json.php";

            // make request
            WebRequest request = WebRequest.Create(url);

            // post method
            request.Method = "POST";
            request.ContentType = "text/json";
            // This is the UTF-8 byte count, not the character count, and it must be set before
            // GetRequestStream.
            request.ContentLength = byteArray.Length;

            // adding the data to the request
            using (var stream = request.GetRequestStream())
            {
                stream.Write(byteArray, 0, byteArray.Length);
                stream.Close();
            }

            // get and valitate response
            WebData response = WebData.WaitForData(request);
            string result = response.Text;
            if (result == null)
            {
                logger.Error("Error while sending to EventStream, response is NULL");
                return;
            }

            // no failure response? lets do a simple validation .. server migth be not online or has invalid config
            // response = {"success":true}
            if (!result.Contains("success") || !result.Contains("true"))
            {
                logger.Error("Error while sending to EventStream, no success: " + result);
            }
        }
    }
}
