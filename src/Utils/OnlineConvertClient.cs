/*
 * Sends conversion jobs to an HTTP service and writes the results to disk. Each conversion method
 * builds a CreateTaskRequest through NewRequest and hands it to RunAsync. RunAsync enqueues a
 * closure on the shared task manager, and that closure creates the task, uploads the input file to
 * the address the service returns, starts it with the wanted extension, polls every 500 ms until
 * it completes or fails, then saves the result as a file or unzips it into a folder. All instances
 * share one static HttpClient. One static lock serializes the settings reads and writes for the
 * device id and the daily count. Feedback is posted straight to /feedback and does not go through
 * the queue.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CommonLib.Common;
using Newtonsoft.Json;
using pdfconverter.Models;
using pdfconverter.Services;

namespace pdfconverter.Utils
{
    /// <summary>
    /// The client of the online conversion service: each task is created, uploaded, started,
    /// polled and downloaded through one OnlineConvertTaskManager.
    /// </summary>
    public class OnlineConvertClient
    {
        /// <summary>
        /// Milliseconds between result polls, so a conversion that takes 30 seconds costs about 60
        /// result requests.
        /// </summary>
        private const int PollInterval = 500;
        /// <summary>
        /// Shared by every instance, Default included. Every call below passes an absolute URL, so
        /// no BaseAddress is set on it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// Serializes the read-then-write steps of GetUuid and CountToday. Without it, two requests
        /// built at once could both make a new id or both take the same count.
        /// </summary>
        private static readonly object SettingsLock = new object();
        /// <summary>
        /// Runs the queued closures, and each closure's bool becomes the result of its task.
        /// </summary>
        private readonly OnlineConvertTaskManager<bool> _tasks;

        public OnlineConvertClient(string baseAddress, int maxTasks)
        {
            BaseAddress = baseAddress;
            _tasks = new OnlineConvertTaskManager<bool>(maxTasks);
        }

        /// <summary>The client of the address in the config file's appSettings, two tasks at a time.</summary>
        public static OnlineConvertClient Default { get; } =
            new OnlineConvertClient(ConfigurationManager.AppSettings["OnlineConvertBaseAddress"], 2);

        /// <summary>The service's address, such as "http://127.0.0.1:5180/".</summary>
        public string BaseAddress { get; set; }

        /// <summary>
        /// Converts the item's PDF into <paramref name="format"/> at <paramref name="outputPath"/>:
        /// a file, or for image formats a folder that takes the page images.
        /// </summary>
        public Task<bool> PdfToFormatAsync(ConvertFileItem item, OutputFormat format, string outputPath, string ocrLanguage)
        {
            // With OCR the type is PdfOcr whatever the format, but the format still reaches the
            // service as the start call's extension.
            var request = NewRequest(item.WithOCR ? "PdfOcr" : PdfConvertType(format), item.convertFile, item.PassWord);
            request.PageCount = item.PageCount;
            request.PageFrom = item.PageFrom;
            request.PageTo = item.PageTo;
            request.NeedOcr = item.WithOCR;
            request.OcrLang = item.WithOCR ? ocrLanguage : null;
            request.OneSheet = item.SingleSheet;
            // The leading dot is trimmed, so an extension such as ".xlsx" is sent as "xlsx" in the
            // start call's format query.
            var extension = PdfToFormatConverter.GetExtension(format).TrimStart('.');
            // Image formats ask for unzipping, so outputPath is then used as a folder rather than
            // a file.
            return RunAsync(request, item.convertFile, extension, outputPath, PdfToFormatConverter.IsImageFormat(format));
        }

        /// <param name="convertType">"WordToPdf", "ExcelToPdf" or "PptToPdf".</param>
        public Task<bool> ToPdfAsync(string convertType, string inputFile, string outputFile, string password)
        {
            return RunAsync(NewRequest(convertType, inputFile, password), inputFile, "pdf", outputFile, false);
        }

        /// <param name="compressMode">The item's CompressMode: 0 (high) asks the service for its level 2, others for 1.</param>
        public Task<bool> CompressAsync(string inputFile, string outputFile, int compressMode, string password)
        {
            var request = NewRequest("PdfCompress", inputFile, password);
            // Only 0 maps to 2; 1, 2 and every other value map to 1.
            request.CompressMode = compressMode == 0 ? 2 : 1;
            return RunAsync(request, inputFile, "pdf", outputFile, false);
        }

        /// <summary>Posts the feedback with the given files to the service; false when it was not taken.</summary>
        public async Task<bool> SendFeedbackAsync(string email, string detail, string source, IEnumerable<string> files)
        {
            try
            {
                using (var content = new MultipartFormDataContent())
                {
                    // Null arguments become empty parts, so the form always carries all three
                    // fields.
                    content.Add(new StringContent(email ?? string.Empty), "email");
                    content.Add(new StringContent(detail ?? string.Empty), "detail");
                    content.Add(new StringContent(source ?? string.Empty), "source");
                    // Each file is read fully into memory before the post. A missing or unreadable
                    // file throws, and the catch below turns that into false.
                    foreach (var file in files)
                        content.Add(new ByteArrayContent(File.ReadAllBytes(file)), "files", Path.GetFileName(file));
                    using (var response = await Http.PostAsync(BaseAddress.TrimEnd('/') + "/feedback", content).ConfigureAwait(false))
                    {
                        return response.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception)
            {
                // Every exception, whether from the network, a file or a null argument, ends as
                // false with no detail for the caller.
                return false;
            }
        }

        /// <summary>
        /// Queues one task: create, upload, start with the wanted output <paramref name="format"/>,
        /// poll, then download to <paramref name="outputPath"/> (unzipping into it when
        /// <paramref name="unzip"/>). A task the service refuses or fails gives false.
        /// </summary>
        private Task<bool> RunAsync(CreateTaskRequest request, string inputFile, string format, string outputPath, bool unzip)
        {
            // Built outside the closure, so the BaseAddress in force at queueing time is used even
            // if the property changes before the task runs.
            var createUrl = BaseAddress.TrimEnd('/') + "/task/create";
            return _tasks.Enqueue(async () =>
            {
                // ReadAsync throws on a non-2xx status. That exception leaves the closure instead
                // of giving false.
                var created = await ReadAsync<CreateTaskResponse>(Http.PostAsync(createUrl,
                    new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json")));
                // Every later call goes to the task address returned here, not to BaseAddress.
                if (!created.Success || created.Url == null) return false;

                var taskUrl = created.Url.TrimEnd('/');
                var token = "?token=" + Uri.EscapeDataString(created.Token);
                using (var upload = new MultipartFormDataContent())
                using (var file = File.OpenRead(inputFile))
                {
                    // The stream is disposed when the using block ends, after the upload response
                    // has been read.
                    upload.Add(new StreamContent(file), "file", request.FileName);
                    var uploaded = await ReadAsync<TaskResultResponse>(Http.PostAsync(taskUrl + "/task/upload" + token, upload));
                    // Only the exact status "failed" stops the task here; any other status, null
                    // included, goes on to the start call.
                    if (uploaded.Status == "failed") return false;
                }

                var started = await ReadAsync<ConvertTaskResponse>(Http.PostAsync(
                    taskUrl + "/task/start" + token + "&format=" + format, new StringContent(string.Empty)));
                if (!started.Success) return false;

                TaskResultResponse result;
                // The loop ends only on the exact status "completed". "failed" returns false, and
                // any other status waits PollInterval and asks again, with no limit on attempts.
                while ((result = await ReadAsync<TaskResultResponse>(Http.GetAsync(
                           taskUrl + "/task/result" + token + "&id=" + Uri.EscapeDataString(started.Id)))).Status != "completed")
                {
                    if (result.Status == "failed") return false;
                    await Task.Delay(PollInterval);
                }

                // An absolute Url is used when the service gives one. Otherwise Data[0] is joined
                // under the task address: a task address X and a Data[0] of "/out/a.docx" give X +
                // "/out/a.docx".
                var resultUrl = string.IsNullOrEmpty(result.Url) ? taskUrl + "/" + result.Data[0].TrimStart('/') : result.Url;
                var bytes = await Http.GetByteArrayAsync(resultUrl);
                if (unzip)
                {
                    using (var zip = new ZipArchive(new MemoryStream(bytes)))
                    {
                        // ExtractToDirectory creates outputPath when it does not exist.
                        zip.ExtractToDirectory(outputPath);
                    }
                }
                else
                {
                    // File.WriteAllBytes replaces any file already at outputPath.
                    File.WriteAllBytes(outputPath, bytes);
                }

                return true;
            });
        }

        /// <summary>
        /// Takes the pending send rather than a response, so the response is always disposed.
        /// EnsureSuccessStatusCode throws HttpRequestException for any non-2xx status, so the
        /// callers' status checks only ever see 2xx bodies.
        /// </summary>
        private static async Task<T> ReadAsync<T>(Task<HttpResponseMessage> sending)
        {
            using (var response = await sending.ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
        }

        /// <summary>
        /// Any format not listed here, Word formats among them, maps to PdfToWord.
        /// </summary>
        private static string PdfConvertType(OutputFormat format)
        {
            switch (format)
            {
                case OutputFormat.Xlsx:
                case OutputFormat.Xls:
                    return "PdfToExcel";
                case OutputFormat.Pptx:
                case OutputFormat.Ppt:
                    return "PdfToPpt";
                case OutputFormat.Png:
                case OutputFormat.Jpeg:
                    return "PdfToImage";
                default:
                    return "PdfToWord";
            }
        }

        /// <summary>
        /// Runs on the caller's thread before anything is queued. If the input file is missing,
        /// FileInfo.Length throws straight out of the public method rather than through its task.
        /// CountToday also raises the daily count at this point, even if the task later fails.
        /// </summary>
        private static CreateTaskRequest NewRequest(string convertType, string inputFile, string password)
        {
            return new CreateTaskRequest
            {
                AppVersion = typeof(OnlineConvertClient).Assembly.GetName().Version.ToString(),
                ConvertType = convertType,
                Uuid = GetUuid(),
                ConvertCountToday = CountToday(),
                Extension = Path.GetExtension(inputFile).TrimStart('.').ToLowerInvariant(),
                FileName = Path.GetFileName(inputFile),
                FileSize = new FileInfo(inputFile).Length,
                PdfPassword = password,
                IsPaidUser = false,
                ProductName = UtilManager.GetProductName()
            };
        }

        /// <summary>This device's id: a GUID made once and kept in the settings.</summary>
        private static string GetUuid()
        {
            lock (SettingsLock)
            {
                var uuid = ConfigManager.GetValue("OnlineConvertUuid");
                // The assignment inside the call stores the new GUID and also returns it. Later
                // calls then read the stored value.
                if (string.IsNullOrEmpty(uuid)) ConfigManager.SetValue("OnlineConvertUuid", uuid = Guid.NewGuid().ToString());
                return uuid;
            }
        }

        /// <summary>Counts this task among today's online tasks, kept in the settings; 1 for the day's first.</summary>
        private static int CountToday()
        {
            lock (SettingsLock)
            {
                var today = DateTime.Today.ToString("yyyy-MM-dd");
                // The count continues only when the stored date equals today and the stored count
                // parses. For example, a stored 4 for today gives 5, while a new day, a missing
                // count or an unparsable count all restart at 1.
                var count = ConfigManager.GetValue("OnlineConvertDate") == today &&
                            int.TryParse(ConfigManager.GetValue("OnlineConvertCountToday"), out var n) ? n + 1 : 1;
                // Both keys are rewritten on every call, so the stored date always moves to today.
                ConfigManager.SetValue("OnlineConvertDate", today);
                ConfigManager.SetValue("OnlineConvertCountToday", count.ToString());
                return count;
            }
        }
    }
}
