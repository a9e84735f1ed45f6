using Newtonsoft.Json;

namespace pdfconverter.Utils
{
    /// <summary>
    /// 工具转换任务创建请求
    /// </summary>
    public class CreateTaskRequest
    {
        /// <summary>客户端版本号（可选，如 "3.0.2"）</summary>
        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        /// <summary>转换类型（如 "PdfToWord", "WordToPdf", "PdfOcr", "PdfCompress"）</summary>
        [JsonProperty("convertType")]
        public string ConvertType { get; set; }

        /// <summary>唯一标识（设备ID/MAC），IP客户端固定传 "xx"</summary>
        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        /// <summary>当天转换次数（用于风控）</summary>
        [JsonProperty("convertCountToday")]
        public int ConvertCountToday { get; set; }

        /// <summary>文件后缀（如 "jpg", "png", "gif", "bmp", "webp", "heic", "pdf"）</summary>
        [JsonProperty("extension")]
        public string Extension { get; set; }

        /// <summary>文件名（必填，可含中文）</summary>
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        /// <summary>文件大小（字节）</summary>
        [JsonProperty("fileSize")]
        public long FileSize { get; set; }

        /// <summary>PDF总页数（如 "101"）</summary>
        [JsonProperty("pageCount")]
        public int PageCount { get; set; }

        /// <summary>起始页（如 "1"）</summary>
        [JsonProperty("pageFrom")]
        public int PageFrom { get; set; }

        /// <summary>截止页（如 "101"）</summary>
        [JsonProperty("pageTo")]
        public int PageTo { get; set; }

        /// <summary>是否OCR</summary>
        [JsonProperty("needOcr")]
        public bool NeedOcr { get; set; }

        /// <summary>语种（如 "eng", "chs", "jpn", "kor"）</summary>
        [JsonProperty("ocrLang")]
        public string OcrLang { get; set; }

        /// <summary>PDF解锁密码（为空表示无密码）</summary>
        [JsonProperty("pdfPassword")]
        public string PdfPassword { get; set; }

        /// <summary>PDF转Excel一个sheet</summary>
        [JsonProperty("oneSheet")]
        public bool OneSheet { get; set; }

        /// <summary>是否付费用户</summary>
        [JsonProperty("isPaidUser")]
        public bool IsPaidUser { get; set; }

        /// <summary>请求来源，默认为 "ip"（可选）</summary>
        [JsonProperty("requestSource")]
        public string RequestSource { get; set; }

        /// <summary>国家代码（如 "US"，log服务器转发自CF-IPCountry头）</summary>
        [JsonProperty("countryCode")]
        public string CountryCode { get; set; }

        /// <summary>PDF压缩模式：1=压缩(图片压缩保留文字层), 2=精简(光栅化删文字层)，仅PdfCompress类型有效</summary>
        [JsonProperty("compressMode", NullValueHandling = NullValueHandling.Include)]
        public int? CompressMode { get; set; }

        /// <summary>客户端产品名（如 "PDFConverter2"）</summary>
        [JsonProperty("productName")]
        public string ProductName { get; set; }
    }

    /// <summary>
    /// 任务创建响应
    /// </summary>
    public class CreateTaskResponse
    {
        /// <summary>请求是否成功（必有）</summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>任务令牌，后续所有请求靠此标识任务（成功时必有）</summary>
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>处理文件的服务器URL列表（成功时必有）</summary>
        [JsonProperty("urls")]
        public string[] Urls { get; set; }

        /// <summary>便利属性：返回urls数组的第一个URL</summary>
        [JsonIgnore]
        public string Url => Urls != null && Urls.Length > 0 ? Urls[0] : null;
    }

    /// <summary>
    /// 任务启动响应
    /// </summary>
    public class ConvertTaskResponse
    {
        /// <summary>请求是否成功（必有）</summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>任务ID（成功时必有）</summary>
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    /// <summary>
    /// 任务结果查询响应
    /// </summary>
    public class TaskResultResponse
    {
        /// <summary>请求是否成功</summary>
        [JsonProperty("success")]
        public bool? Success { get; set; }

        /// <summary>状态："completed" | "running" | "waiting" | "failed"</summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>结果字符串数组，服务端返回不带Base URL的相对路径（如 "/f/20260515/xxx.zip"），调用者负责拼接Url</summary>
        [JsonProperty("data")]
        public System.Collections.Generic.List<string> Data { get; set; }

        /// <summary>错误信息（request/process error）</summary>
        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>running时：开始时间戳（秒级Unix时间戳，仅running时有）</summary>
        [JsonProperty("startAt")]
        public long? StartAt { get; set; }

        /// <summary>running时：是否正在运行（仅running时有）</summary>
        [JsonProperty("running")]
        public bool? Running { get; set; }

        /// <summary>running时：进度0-1000（仅running时有）</summary>
        [JsonProperty("progress")]
        public double? Progress { get; set; }

        /// <summary>位置信息</summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>completed时的结果URL，服务器返回完整URL时使用，无需拼接Base URL（如 "https://files.example/f/20260526/xxx.zip"）</summary>
        [JsonProperty("url")]
        public string Url { get; set; }
    }

}
