/*
 * Formats results as small JSON objects and delivers each one to a callback on a thread-pool task,
 * so the code that produced the result does not wait on delivery. The private ReplyFormat helpers
 * return bare "key":value fragments, and the public Reply overloads join them inside braces. For
 * example, activityId 7 and true give {"activityId":7,"resAsStr":"True"}. A callback that throws
 * ends the whole process after a short countdown.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using InterprocessUtils;
using RemoteableEV3CommLib;

namespace EV3.WinDesktop.ComLib
{
    public class MarshalReplies
    {
        private const string tag = "MarshalReplies";
        private const int ctx = (int)LoggerContext.Interface;

        /// <summary>
        /// Returns as soon as the task is queued, so nothing here keeps replies in order. If the
        /// callback throws, the failure is logged and the process exits with a fixed code after
        /// waits of 1, 1, 1 and 0.5 seconds that follow the logged countdown.
        /// </summary>
        private static void ExecuteCallbackInWorker(Action action)
        {
            Task.Run(() => 
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Logger.F(ctx, tag, "ExecuteCallbackInWorker Unexpected Exception: " + ex.ToString());

                    Logger.F(ctx, tag, "Reply(Action<string> cbf, int activityId, List<EV3.Bluetooth.DeviceInfo> EV3DeviceList) Restarting in 3 secs...");
                    Task.Delay(1000).Wait(); // wait one second
                    Logger.F(ctx, tag, "Reply(Action<string> cbf, int activityId, List<EV3.Bluetooth.DeviceInfo> EV3DeviceList) Restarting in 2 secs...");                    
                    Task.Delay(1000).Wait(); // wait one second
                    Logger.F(ctx, tag, "Reply(Action<string> cbf, int activityId, List<EV3.Bluetooth.DeviceInfo> EV3DeviceList) Restarting in 1 secs...");
                    Task.Delay(1000).Wait(); // wait one second
                    Logger.F(ctx, tag, "Reply(Action<string> cbf, int activityId, List<EV3.Bluetooth.DeviceInfo> EV3DeviceList) Restarting now...");
                    Task.Delay(500).Wait(); // wait half a second
                    System.Environment.Exit(0x6c0);
                }
            });
        }

        /// <summary>
        /// Gives "resAsStr":"True" or "resAsStr":"False" as a fragment without braces.
        /// </summary>
        private static string ReplyFormatBoolResult(bool res)
        {
            return String.Format("\"resAsStr\":\"{0}\"", res ? "True" : "False");
        }

        /// <summary>
        /// Escapes backslashes and double quotes for use inside a JSON string.
        /// </summary>
        private static string EscapeJsonString(string text)
        {
            // Null becomes an empty string. Backslashes are doubled before quotes are escaped, so
            // the backslash added for a quote is not doubled again: a"b becomes a\"b.
            return (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// The name is escaped, but mac is inserted as it is and pid is unquoted: name B, mac M and
        /// pid 5 give "name":"B","mac":"M","pid":5.
        /// </summary>
        private static string ReplyFormatNameMacPid(string name, string mac, uint pid)
        {
            return String.Format("\"name\":\"{0}\",\"mac\":\"{1}\",\"pid\":{2}", EscapeJsonString(name), mac, pid);
        }

        /// <summary>
        /// Builds an object that maps each device's MAC string to its name, with its own quotes
        /// escaped so the whole object fits inside the string value of resAsStr. One device with
        /// MAC X and name B gives "resAsStr":"{\"X\":\"B\"}", and an empty list gives
        /// "resAsStr":"{}".
        /// </summary>
        private static string ReplyFormatDevListResult(List<EV3.Bluetooth.DeviceInfo> EV3DeviceList)
        {
            StringBuilder devListBuffer = new StringBuilder();
            devListBuffer.Append("{");
            int idx = 0;
            foreach (EV3.Bluetooth.DeviceInfo deviceInfo in EV3DeviceList)
            {
                if (idx > 0) devListBuffer.Append(",");
                devListBuffer.Append("\\\"");
                devListBuffer.Append(deviceInfo.macAddressAsEV3MacString);
                devListBuffer.Append("\\\":\\\"");
                // The name is escaped twice: once for the list, once for the string it is sent in.
                devListBuffer.Append(EscapeJsonString(EscapeJsonString(deviceInfo.name)));
                devListBuffer.Append("\\\"");
                ++idx;
            }
            devListBuffer.Append("}");

            // Note! Any double-quotes in messages *must* be escaped! Otherwise NewtonSoft JSON will barf!
            string resultJson = String.Format("\"resAsStr\":\"{0}\"", devListBuffer);
            return resultJson;
        }

        private static string ReplyFormatActivityId(int activityId)
        {
            return String.Format("\"activityId\":{0}", activityId);
        }

        private static string ReplyFormatVal(int val)
        {
            return String.Format("\"val\":{0}", val);
        }

        /// <summary>
        /// Each overload's try covers only formatting and queueing. Exceptions from the callback
        /// itself happen on the task and are handled in ExecuteCallbackInWorker.
        /// </summary>
        public static void Reply(Action cbf)
        {
            try
            {
                ExecuteCallbackInWorker(cbf);
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action cbf) Unexpected Exception: " + ex.ToString());
            }
        }


        public static void Reply(Action<string> cbf, bool res)
        {
            try
            {
                string resStr = ReplyFormatBoolResult(res);
                ExecuteCallbackInWorker(delegate { cbf("{" + resStr + "}"); });
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action<string> cbf, bool res) Unexpected Exception: " + ex.ToString());
            }
        }

        public static void Reply(Action<string> cbf, int val)
        {
            try
            {
                string resStr = ReplyFormatVal(val);
                ExecuteCallbackInWorker(delegate { cbf("{" + resStr + "}"); });
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action<string> cbf, int val) Unexpected Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// The string is passed through unchanged, without braces or escaping.
        /// </summary>
        public static void Reply(Action<string> cbf, string res)
        {
            try
            {
                ExecuteCallbackInWorker(delegate { cbf(res); });
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action<string> cbf, string res) Unexpected Exception: " + ex.ToString());
            }
        }

        public static void Reply(Action<string> cbf, string name, string mac, uint pid)
        {
            try
            {
                string resStr = ReplyFormatNameMacPid(name, mac, pid);
                ExecuteCallbackInWorker(delegate { cbf("{" + resStr + "}"); });
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action<string> cbf, string name, string mac) Unexpected Exception: " + ex.ToString());
            }
        }


        public static void Reply(Action<string> cbf, int activityId, bool res)
        {
            try
            {
                string idStr  = ReplyFormatActivityId(activityId);
                string resStr = ReplyFormatBoolResult(res);
                ExecuteCallbackInWorker(delegate { cbf("{" + idStr + "," + resStr + "}"); });
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action<string> cbf, int activityId, bool res) Unexpected Exception: " + ex.ToString());
            }
        }


        /// <summary>
        /// Formatting runs on the calling thread before queueing, so an error while building the
        /// device list is logged here and no reply is sent.
        /// </summary>
        public static void Reply(Action<string> cbf, int activityId, List<EV3.Bluetooth.DeviceInfo> EV3DeviceList)
        {
            try
            {
                string idStr    = ReplyFormatActivityId(activityId);
                string resStr   = ReplyFormatDevListResult(EV3DeviceList);
                string resJson  = "{" + idStr + "," + resStr + "}";

                ExecuteCallbackInWorker(delegate { cbf(resJson); });
            }
            catch (Exception ex)
            {
                Logger.E(ctx, tag, "Reply(Action<string> cbf, int activityId, List<EV3.Bluetooth.DeviceInfo> EV3DeviceList) Unexpected Exception: " + ex.ToString());
            }
        }
    }
}
