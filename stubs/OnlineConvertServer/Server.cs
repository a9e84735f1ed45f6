// Stand-in for the online conversion service and its feedback address, which are not reachable
// here: an HttpListener on a loopback port that answers the calls of OnlineConvertClient, hands
// each conversion to the program's own local conversions, and stores feedback in a folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using pdfconverter;
using pdfconverter.Models;
using pdfconverter.Services;
using pdfconverter.Utils;

namespace OnlineConvertServer
{
    public sealed class Server : IDisposable
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, ServiceTask> _tasks = new ConcurrentDictionary<string, ServiceTask>();
        private readonly string _workFolder = Path.Combine(Path.GetTempPath(), "OnlineConvertServer", Guid.NewGuid().ToString("N"));
        private int _running;
        private int _mostRunning;

        /// <param name="port">The loopback port; 0 takes a free one.</param>
        /// <param name="feedbackFolder">Where each feedback is stored, in a folder of its own.</param>
        public Server(int port, string feedbackFolder)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            BaseAddress = $"http://127.0.0.1:{port}/";
            FeedbackFolder = feedbackFolder;
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            Task.Run(ListenAsync);
        }

        public string BaseAddress { get; }

        public string FeedbackFolder { get; }

        /// <summary>How long each conversion waits before it starts, as on a busy service.</summary>
        public TimeSpan ConvertDelay { get; set; }

        /// <summary>The most conversions that ran at once.</summary>
        public int MostRunning => _mostRunning;

        /// <summary>Every task request received, in order.</summary>
        public ConcurrentQueue<CreateTaskRequest> Requests { get; } = new ConcurrentQueue<CreateTaskRequest>();

        /// <summary>Arguments: [port, default 5180] [feedback folder, default "feedback"].</summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5180;
            using (var server = new Server(port, Path.GetFullPath(args.Length > 1 ? args[1] : "feedback")))
            {
                Console.WriteLine($"Listening on {server.BaseAddress}, feedback goes to {server.FeedbackFolder}. Enter stops.");
                Console.ReadLine();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            try
            {
                Directory.Delete(_workFolder, true);
            }
            catch (IOException)
            {
            }
        }

        private async Task ListenAsync()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                byte[] body;
                try
                {
                    body = Answer(context.Request, response);
                }
                catch (Exception ex)
                {
                    response.StatusCode = 500;
                    body = Encoding.UTF8.GetBytes(ex.Message);
                }

                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The caller went away.
            }
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath;
            if (path.StartsWith("/f/"))
            {
                var done = Find(path.Split('/')[2]);
                if (done?.Status == "completed") return File.ReadAllBytes(done.Output);
                response.StatusCode = 404;
                return new byte[0];
            }

            var task = Find(request.QueryString["token"]);
            object answer;
            switch (path)
            {
                case "/task/create":
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        answer = Create(JsonConvert.DeserializeObject<CreateTaskRequest>(reader.ReadToEnd()));
                    break;
                case "/task/upload":
                    answer = Upload(task, ReadMultipart(request));
                    break;
                case "/task/start":
                    answer = Start(task, request.QueryString["format"]);
                    break;
                case "/task/result":
                    answer = Report(task);
                    break;
                case "/feedback":
                    answer = Feedback(ReadMultipart(request));
                    break;
                default:
                    response.StatusCode = 404;
                    return new byte[0];
            }

            response.ContentType = "application/json";
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
        }

        private ServiceTask Find(string token) => token != null && _tasks.TryGetValue(token, out var task) ? task : null;

        private CreateTaskResponse Create(CreateTaskRequest request)
        {
            Requests.Enqueue(request);
            var task = new ServiceTask { Token = Guid.NewGuid().ToString("N"), Request = request };
            task.Folder = Path.Combine(_workFolder, task.Token);
            Directory.CreateDirectory(task.Folder);
            _tasks[task.Token] = task;
            return new CreateTaskResponse { Success = true, Token = task.Token, Urls = new[] { BaseAddress.TrimEnd('/') } };
        }

        private static TaskResultResponse Upload(ServiceTask task, List<Part> parts)
        {
            var file = parts.FirstOrDefault(p => p.FileName != null);
            if (task == null || file == null || file.Data.Length == 0) return Fail(task, "The upload is empty.");
            task.Input = Path.Combine(task.Folder, "input." + task.Request.Extension);
            File.WriteAllBytes(task.Input, file.Data);
            return Report(task);
        }

        private ConvertTaskResponse Start(ServiceTask task, string format)
        {
            if (task?.Input == null || task.Status != "waiting") return new ConvertTaskResponse { Success = false };
            task.Id = Guid.NewGuid().ToString("N");
            task.Output = Path.Combine(task.Folder, "result." + format);
            task.Status = "running";
            Task.Run(() => ConvertAsync(task, format));
            return new ConvertTaskResponse { Success = true, Id = task.Id };
        }

        private async Task ConvertAsync(ServiceTask task, string format)
        {
            var running = Interlocked.Increment(ref _running);
            int most;
            while (running > (most = _mostRunning) && Interlocked.CompareExchange(ref _mostRunning, running, most) != most)
            {
            }

            var done = false;
            var message = "The conversion failed.";
            try
            {
                await Task.Delay(ConvertDelay);
                var request = task.Request;
                switch (request.ConvertType)
                {
                    case "WordToPdf":
                        done = OfficeToPdfConverter.WordToPdf(task.Input, task.Output, request.PdfPassword);
                        break;
                    case "ExcelToPdf":
                        done = OfficeToPdfConverter.ExcelToPdf(task.Input, task.Output, request.PdfPassword);
                        break;
                    case "PptToPdf":
                        done = OfficeToPdfConverter.PptToPdf(task.Input, task.Output, request.PdfPassword);
                        break;
                    case "PdfCompress":
                        done = await CompressPDFUtils.CompressPDF(task.Input, request.CompressMode == 2 ? 0 : 1, task.Output, request.PdfPassword);
                        break;
                    default:
                        done = ConvertPdf(task, format);
                        break;
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            finally
            {
                Interlocked.Decrement(ref _running);
            }

            if (done) task.Status = "completed";
            else Fail(task, message);
        }

        /// <summary>PDF to the format of extension <paramref name="format"/>; page images go into a zip.</summary>
        private static bool ConvertPdf(ServiceTask task, string format)
        {
            var target = Enum.GetValues(typeof(OutputFormat)).Cast<OutputFormat>()
                .First(f => PdfToFormatConverter.GetExtension(f) == "." + format);
            var request = task.Request;
            var item = new ConvertFileItem(task.Input, request.FileName)
            {
                PassWord = request.PdfPassword,
                WithOCR = request.NeedOcr,
                SingleSheet = request.OneSheet,
                PageCount = request.PageCount,
                PageFrom = request.PageFrom,
                PageTo = request.PageTo
            };
            if (!PdfToFormatConverter.IsImageFormat(target)) return PdfToFormatConverter.Convert(item, target, task.Output, request.OcrLang ?? "eng");

            var pages = Path.Combine(task.Folder, "pages");
            if (!PdfToFormatConverter.Convert(item, target, pages, request.OcrLang ?? "eng")) return false;
            task.Output = Path.Combine(task.Folder, "result.zip");
            ZipFile.CreateFromDirectory(pages, task.Output);
            return true;
        }

        private static TaskResultResponse Fail(ServiceTask task, string message)
        {
            if (task == null) return new TaskResultResponse { Success = false, Status = "failed", Message = "Unknown token." };
            task.Message = message;
            task.Status = "failed";
            return Report(task);
        }

        private static TaskResultResponse Report(ServiceTask task)
        {
            if (task == null) return Fail(null, null);
            var completed = task.Status == "completed";
            return new TaskResultResponse
            {
                Success = task.Status != "failed",
                Status = task.Status,
                Message = task.Message,
                Progress = completed ? 1000 : 0,
                Data = completed ? new List<string> { $"/f/{task.Token}/{Path.GetFileName(task.Output)}" } : null
            };
        }

        /// <summary>Stores the fields in feedback.txt and the files beside it, in a new folder.</summary>
        private object Feedback(List<Part> parts)
        {
            var folder = Path.Combine(FeedbackFolder, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            File.WriteAllLines(Path.Combine(folder, "feedback.txt"),
                parts.Where(p => p.FileName == null).Select(p => p.Name + ": " + Encoding.UTF8.GetString(p.Data)));
            foreach (var file in parts.Where(p => p.FileName != null))
                File.WriteAllBytes(Path.Combine(folder, "files", Path.GetFileName(file.FileName)), file.Data);
            return new { success = true };
        }

        private static List<Part> ReadMultipart(HttpListenerRequest request)
        {
            var boundary = "--" + Regex.Match(request.ContentType, @"boundary=""?([^"";]+)").Groups[1].Value;
            string body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = Latin1.GetString(buffer.ToArray());
            }

            var parts = new List<Part>();
            foreach (var section in body.Split(new[] { boundary }, StringSplitOptions.None))
            {
                var headerEnd = section.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                var headers = section.Substring(0, headerEnd);
                var content = section.Substring(headerEnd + 4);
                var fileName = Regex.Match(headers, @"filename=""?([^"";\r\n]+)");
                parts.Add(new Part
                {
                    Name = Regex.Match(headers, @"\bname=""?([^"";\r\n]+)").Groups[1].Value,
                    FileName = fileName.Success ? fileName.Groups[1].Value : null,
                    Data = Latin1.GetBytes(content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content)
                });
            }

            return parts;
        }

        private sealed class Part
        {
            public string Name;
            public string FileName;
            public byte[] Data;
        }

        private sealed class ServiceTask
        {
            public string Token;
            public CreateTaskRequest Request;
            public string Folder;
            public string Input;
            public string Output;
            public string Id;
            public volatile string Status = "waiting";
            public string Message;
        }
    }
}
