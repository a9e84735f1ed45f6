using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CommonLib.Common
{
    public static class UtilManager
    {
        public static readonly string[] WordExtentions = { ".docx", ".doc" };
        public static readonly string[] ExcelExtentions = { ".xlsx", ".xls" };
        public static readonly string[] PPTExtentions = { ".pptx", ".pptm", ".potx", ".potm", ".ppt" };
        public static readonly string[] RtfExtentions = { ".rtf" };
        public static readonly string[] TxtExtentions = { ".txt" };

        public static string GetProductName() => "PDF Converter";
    }

    public static class EnumHelper
    {
        /// <summary>Each value of <typeparamref name="T"/> with its [Description] text, or its name.</summary>
        public static Dictionary<T, string> GetDescriptionDictionary<T>() where T : Enum
        {
            return Enum.GetValues(typeof(T)).Cast<T>().ToDictionary(v => v, v =>
            {
                var field = typeof(T).GetField(v.ToString());
                var attribute = (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
                return attribute?.Description ?? v.ToString();
            });
        }
    }
}
