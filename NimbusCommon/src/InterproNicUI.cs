/*
 * Wraps a native publish/subscribe library so callers can exchange flat string dictionaries on
 * numbered topics. connect starts the native client and a listening thread that polls for
 * messages. The thread decodes each message from URL-encoded name=value pairs and fires it on the
 * Topic registered for its number. subscribeToTopic registers a Topic and Topic.Dispose removes
 * it; send encodes a dictionary the same way and publishes it. The shouldRun flag gates every
 * call: once it drops, through dispose or a native error, subscribe returns null, send and
 * unsubscribe do nothing, and Connected reads false.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web;

namespace NimbusCommon
{
    public class InterprocEventArgs : EventArgs
    {
        /// <summary>
        /// Decoded pairs from one message; a name repeated in the message keeps the last value
        /// parsed.
        /// </summary>
        public Dictionary<String, String> msg;
        public int topic;

        public InterprocEventArgs(Dictionary<String, String> inc, int incTopic)
        {
            msg = inc;
            topic = incTopic;
        }
    }

    /// <summary>
    /// Handle for one subscribed topic number; disposing it unsubscribes that number at the
    /// connection.
    /// </summary>
    public class Topic : IDisposable
    {
        private int topic;
        private InterprocConnection parent;

        public event InterprocEventHandler MessageReceived;

        internal Topic(int theTopic, InterprocConnection parent)
        {
            topic = theTopic;
            this.parent = parent;
        }

        internal void fire(Dictionary<String, String> msg)
        {
            // Runs on the listening thread; any exception raised here, including the one when no
            // handler is attached, is caught by the listener, which keeps polling.
            MessageReceived(this, new InterprocEventArgs(msg, topic));
        }

        public void send(Dictionary<String, String> msg)
        {
            parent.send(msg, topic);
        }

        #region IDisposable Members
        public void Dispose()
        {
            // The connection keys subscriptions by number only, so disposing any Topic for a
            // number removes whichever Topic is current for it.
            parent.unsubscribeToTopic(topic);
        }
        #endregion
    }


    public class InterprocConnection
    {
        public static int MAX_TOPICS = 100;

        #region DLLImport
        [DllImport("interproc.dll")]
        public static extern void init_logging(String path, int logLevel);

        [DllImport("interproc.dll")]
        public static extern int init(int clientNo);

        [DllImport("interproc.dll")]
        public static extern void destroy(int clientNo);

        [DllImport("interproc.dll")]
        public static extern int subscribe(int topic);

        [DllImport("interproc.dll")]
        public static extern int unsubscribe(int topic);

        [DllImport("interproc.dll")]
        public static extern int poll(ref int outTopic, StringBuilder outMessage, ref int outSize, int maxSize, long pollTimeoutMs);

        [DllImport("interproc.dll")]
        public static extern int publish(int topic, String msg, int size);
        #endregion

        /// <summary>
        /// shouldRun tells the listener to keep polling and doubles as the connected state;
        /// isRunning stays true until the listener loop has actually left, which dispose waits on.
        /// </summary>
        volatile bool shouldRun = false;
        volatile bool isRunning = false;
        int clientNo = -1;
        /// <summary>
        /// Capacity in characters of each receive buffer, passed to poll as its maximum size.
        /// </summary>
        int strLen = 1024;
        Dictionary<int, Topic> topics = new Dictionary<int, Topic>();

        public InterprocConnection()
        {
            init_logging(@".\logs\interprocui.log", 7);
        }

        public bool Connected
        {
            get { return shouldRun; }
        }

        /// <summary>
        /// Calling again while connected is ignored, even with a different clientNo.
        /// </summary>
        public void connect(int clientNo)
        {
            if (shouldRun)
            {
                return;
            }

            this.clientNo = clientNo;
            // A non-zero result leaves shouldRun false, so the connection stays unusable and
            // connect can be tried again.
            if (init(clientNo) != 0)
            {
                throw new Exception("Interproc could not start");
            }

            isRunning = true;
            shouldRun = true;
            Thread listeningThread = new Thread(
                () =>
                {
                    while (shouldRun)
                    {
                        int topic = 0;
                        int retMsgSize = 0;
                        // A fresh buffer for each poll, so text from an earlier message cannot
                        // carry into a shorter one.
                        StringBuilder retMsg = new StringBuilder(strLen);
                        int resultCode = -1;
                        
                        try 
                        {
                            //300 ms polling timeout
                            resultCode = InterprocConnection.poll(ref topic, retMsg, ref retMsgSize, strLen, 300);
                        }
                        catch
                        {
                            Console.WriteLine("Interproc closing after unanticipated error from dll.");
                            
                            shouldRun = false;

                            break;
                        }

                        if (resultCode != 0)
                        {
                            // -3 is retried after a 10 ms pause; any other non-zero code ends the
                            // loop and leaves the connection disconnected.
                            if (resultCode == -3)
                            {
                                Thread.Sleep(10);
                                continue;
                            }
                            //dll error: stop listening
                            shouldRun = false;
                            break;
                        }

                        // A reported size of zero is skipped without dispatch.
                        if (retMsgSize != 0)
                        {
                            try
                            {
                                // The topics dictionary is changed on caller threads, so it is
                                // read under its lock; the message is fired outside it.
                                Topic target = null;
                                lock (topics)
                                {
                                    topics.TryGetValue(topic, out target);
                                }
                                // Messages for numbers with no registered Topic are dropped.
                                if (target != null)
                                {
                                    target.fire(parse(retMsg.ToString()));
                                }
                            }
                            catch
                            {
                                //preventing the listening thread from crashing
                            }
                        }
                    }
                    //at this point the dll has been destroyed and threads 
                    // will need to restart the connection
                    isRunning = false;
                });

            listeningThread.Start();
        }

        public Topic subscribeToTopic(int topicNo)
        {
            // Returns null rather than throwing when not connected, so callers must check the
            // result.
            if (!shouldRun) return null;

            if (InterprocConnection.subscribe(topicNo) != 0) throw new Exception("Subscribe failed");

            Topic topic = new Topic(topicNo, this);
            lock (topics)
            {
                // Subscribing the same number twice replaces the earlier Topic, which then stops
                // receiving.
                topics[topicNo] = topic;
            }

            return topic;
        }

        internal void unsubscribeToTopic(int topicNo)
        {
            if (!shouldRun) return;

            unsubscribe(topicNo);
            
            lock (topics)
            {
                topics.Remove(topicNo);
            }
        }

        public void send(Dictionary<String, String> msg, int topic)
        {
            if (!shouldRun) return;

            // Example: {"stopBenchmark": ""} becomes "stopBenchmark=", and {"a b": "x&y"} becomes
            // "a+b=x%26y", so '&' and '=' inside keys or values cannot break the split done by
            // parse.
            StringBuilder buffer = new StringBuilder();
            int count = msg.Count;
            int index = 0;
            
            foreach (KeyValuePair<String, String> kvp in msg)
            {
                buffer.Append(HttpUtility.UrlEncode(kvp.Key) + "=" + HttpUtility.UrlEncode(kvp.Value));
                if (++index < count) buffer.Append("&");
            }
            // The length passed is the encoded string's character count.
            int result = publish(topic, buffer.ToString(), buffer.Length);

            if (result != 0)
            {
                throw new Exception("Send failed");
            }
        }

        /// <summary>
        /// The same instance the listener and subscribe methods lock on.
        /// </summary>
        public Dictionary<int, Topic> Topics
        {
            get { return topics; }
        }

        public void dispose()
        {
            if (!shouldRun) return;

            //stop listening thread
            shouldRun = false;

            //wait for listening thread to exit
            int iter = 0;
            // Waits up to 200 × 10 ms, about two seconds, for the listener to leave its loop
            // before the native client is destroyed.
            while (isRunning && iter < 200) //2 second timeout
            {
                try
                {
                    Thread.Sleep(10);
                }
                catch { }
                iter++;
            }

            destroy(clientNo);

            topics.Clear();
        }

        private Dictionary<String, String> parse(String s)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            // Reverses send: "a+b=x%26y" splits into "a+b" and "x%26y" and decodes back to "a b"
            // and "x&y".
            String[] vars = s.Split('&');
            try
            {
                foreach (String v in vars)
                {
                    String[] tmp = v.Split('=');
                    d[HttpUtility.UrlDecode(tmp[0])] = HttpUtility.UrlDecode(tmp[1]);
                }
                return d;
            }
            catch 
            {
                // A pair without '=', such as "flag", indexes past its one-element split; that or
                // any decode failure surfaces as this ArgumentException.
                throw new ArgumentException("String does not contain valid name=value pairs");
            }
        }
    }
}
