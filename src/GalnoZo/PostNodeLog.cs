/*
 * Uploads one log file to the collection endpoint that the settings name (by default the one written
 * below) as a multipart form with a type field and
 * the file's content, blocking the caller until the post ends. A missing file is skipped.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;


namespace GalnoZo
{
    class PostNodeLog
    {
        string request_url = AppSettings.Current.NodeLogUploadUrl ?? "http://203.0.113.10:8080/fileupload";
        public PostNodeLog()
        {
        }

        public void Do(string filename)
        {
            var file = new FileInfo(filename);
            if (file.Exists == false)
                return;

            byte[] byte_array_file = System.IO.File.ReadAllBytes(filename);

            using (var formData = new MultipartFormDataContent())
            {
                string mtype = "office";

                formData.Add(new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(mtype)), "type");
                // The bytes are decoded as UTF-8 and sent as text under the name passed in.
                // Invalid UTF-8 sequences become replacement characters.
                formData.Add(new StringContent(System.Text.Encoding.UTF8.GetString(byte_array_file)), "filetoupload", filename);

                // The post runs on a pool thread and Wait blocks until it finishes. Network,
                // timeout and bad-URL errors are swallowed.
                Task.Run(() =>
                {
                    using (var httpClient = new HttpClient())
                    {
                        try
                        {
                            httpClient.PostAsync(request_url, formData).GetAwaiter().GetResult();
                        }
                        catch (System.InvalidOperationException ex)
                        {
                        }
                        catch (System.Net.Http.HttpRequestException ex)
                        {
                        }
                        catch (System.Threading.Tasks.TaskCanceledException ex)
                        {
                        }
                        catch (System.UriFormatException ex)
                        {
                        }
                        
                    }

                }).Wait();
            }
        }
    }

}
