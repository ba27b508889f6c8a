/*
 * Sends usage events as JSON to the log endpoint that the settings name (by default the one written
 * below) without making callers wait. Each Post_
 * method fills a BrisatroRpcLogData with the current Unix time in milliseconds, the event type
 * name, the host account where one is given, a writer of 0 and a restart flag. It then hands the
 * record to Post on a thread-pool task. The restart flag rests on one check made at construction:
 * whether a test_db directory existed then. Every failure inside Post is swallowed, so no outcome
 * reaches the caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace GalnoZo
{
    /// <summary>
    /// Post serializes this with default options, so the JSON keys are exactly these property
    /// names. Fields a Post_ method leaves unset go out as null or 0, and team goes out as the
    /// string "X".
    /// </summary>
    public class BrisatroRpcLogData
    {
        public double timestamp { get; set; }
        public string? ipport { get; set; }
        public string? account { get; set; }
        public int restart { get; set; }
        public char team { get; set; } = 'X';
        public int writer { get; set; }
        public string? logtype { get; set; }
        public string? roomhash { get; set; }
        public string? username { get; set; }
        public int net_state { get; set; }
        public string? target_ipport_local { get; set; }
        public string? target_ipport_remote { get; set; }
        public string? map { get; set; }
        public string? tribe { get; set; }
        public int observer { get; set; }
        public int player_count { get; set; }

    }

    /// <summary>
    /// Read with case-insensitive options, so a reply key of code or Message still fills these.
    /// </summary>
    public class BrisatroRpcResponse
    {
        public int CODE { get; set; }
        public string? message { get; set; }

    }
    
    public class BrisatroRpcLog
    {
        private readonly string rpc_url = AppSettings.Current.UsageEventUrl ?? @"https://event-log.example/log";
        private bool first_start_node = false;
        public BrisatroRpcLog() 
        {
            // This is a relative path, resolved against the current working directory rather than
            // the executable's folder.
            string currDB_path = "test_db";
            // first start check
            System.IO.DirectoryInfo curr_db_directory = new System.IO.DirectoryInfo(currDB_path);
            if (!curr_db_directory.Exists)
            {
                // Set once here; every later event reports restart 0 when this is true and 1
                // otherwise.
                first_start_node = true;
            }
        }

        public bool GetFirstNodeStart()
        {
            return first_start_node;
        }

        /// <summary>
        /// The record is built on the calling thread, so its timestamp marks the call rather than
        /// the send.
        /// </summary>
        public void Post_StartGameChain(string host_account)
        {
            // curr timestamp(milliseconds)
            // logtype
            // account
            // restart
            // writer
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.account = host_account;
            log.logtype = BrisatroLogType.START_GAMECHAIN.ToString();
            log.restart = first_start_node == true ? 0 : 1 ; 
            log.writer = 0;
            // Post is async void, so this task finishes as soon as Post reaches its first await,
            // not when the request completes.
            Task.Run(() =>
            {
                Post(log);
            });
        }

        public void Post_StopGameChain(string host_account)
        {
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.account = host_account;
            log.logtype = BrisatroLogType.EXIT_GAMECHAIN.ToString();
            log.restart = first_start_node == true ? 0 : 1;
            log.writer = 0;
            
            Task.Run(() =>
            {
                Post(log);
            });
        }
        public void Post_CreateAccount()
        {
            // No account is set for this event, so account is sent as null.
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.logtype = BrisatroLogType.CREATE_ACCOUNT.ToString();
            log.restart = first_start_node == true ? 0 : 1;
            log.writer = 0;

            Task.Run(() =>
            {
                Post(log);
            });
        }

        public void Post_OPENACCOUNT(string host_account)
        {
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.account = host_account;
            log.logtype = BrisatroLogType.OPENACCOUNT.ToString();
            log.restart = first_start_node == true ? 0 : 1;
            log.writer = 0;

            Task.Run(() =>
            {
                Post(log);
            });
        }

        public void Post_Check_Start_First_CallBack_Recived(string host_account)
        {
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.account = host_account;
            log.logtype = BrisatroLogType.CHECK_START_FIRST_CALLBACK_RECEIVED.ToString();
            log.restart = first_start_node == true ? 0 : 1;
            log.writer = 0;

            Task.Run(() =>
            {
                Post(log);
            });
        }

        public void  Post_Recived_First_CallBack(string host_account)
        {
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.account = host_account;
            log.logtype = BrisatroLogType.RECEIVED_FIRST_CALLBACK.ToString();
            log.restart = first_start_node == true ? 0 : 1;
            log.writer = 0;
            Task.Run(() =>
            {
                Post(log);
            });
        }

        public void Post_Check_End_First_CallBack_Received(string host_account)
        {
            BrisatroRpcLogData log = new BrisatroRpcLogData();
            log.timestamp = GetCurrTimeStamp();
            log.account = host_account;
            log.logtype = BrisatroLogType.CHECK_END_FIRST_CALLBACK_RECEIVED.ToString();
            log.restart = first_start_node == true ? 0 : 1;
            log.writer = 0;
            
            Task.Run(() =>
            {
                Post(log);
            });
        }

        private double GetCurrTimeStamp()
        {
            // Gives milliseconds since the Unix epoch with the fraction dropped: 1500.7 ms past
            // the epoch gives 1500.
            return Math.Truncate((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalMilliseconds);
        }
        /// <summary>
        /// Creates and disposes its own HttpClient for each event. Being async void, it cannot hand
        /// errors back, so all of them are caught inside.
        /// </summary>
        public async void Post(BrisatroRpcLogData logdata)
        {
            // Serialized with default options rather than AppJson.Options, which keeps property
            // names in their declared casing.
            string json = JsonSerializer.Serialize(logdata);

            var content = new StringContent(json, Encoding.UTF8, "application/json");

            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    HttpResponseMessage response = await httpClient.PostAsync(rpc_url, content);
                    BrisatroRpcResponse? rpcResponse = System.Text.Json.JsonSerializer.Deserialize<BrisatroRpcResponse>(response.Content.ReadAsStringAsync().Result, GalnoZo.AppJson.Options);
                    // Empty, non-OK and OK messages all end the method the same way; the reply is
                    // read but not recorded.
                    if (rpcResponse.message == string.Empty)
                    {
                        return;
                    }
                    if (rpcResponse.message != "OK")
                    {
                        return;
                    }
                }
                catch (InvalidOperationException)
                {
                    // Transport errors, cancellations or timeouts and any other exception likewise
                    // just end the call.
                    return;
                }
                catch (HttpRequestException)
                {
                    return;
                }
                catch (TaskCanceledException)
                {
                    return;
                }
                catch(Exception)
                {
                    return;
                }
            }
        }
    }
}
