// Stand-in for the host CMS's helpers: strings, logging, waiting on tasks, downloads with progress, and
// the fluent calls with which editables describe their fields.
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Elvavex.Contents;
using Elvavex.Web.Components.Editable.LookupProvider;
using Elvavex.Web.Models;
using Microsoft.Extensions.Logging;

namespace Elvavex.Helpers
{
    public static class StringHelper
    {
        /// <summary>The host's secret from which Encrypt derives its key.</summary>
        public static string EncryptionSecret { get; set; } = "elvavex-host";

        public static string RemoveDiacritics(this string text) =>
            new string(text.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(NormalizationForm.FormC);

        public static string FormatWith(this string format, params object?[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

        public static string RemoveHtml(this string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", " "));

        public static string UrlEncode(this string text) => WebUtility.UrlEncode(text);

        public static string NullOrEmpty(this string? text, string alternative) => string.IsNullOrEmpty(text) ? alternative : text;

        /// <summary>AES with a key from EncryptionSecret; the random IV leads the Base64 text.</summary>
        public static string Encrypt(this string text)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(EncryptionSecret));
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
            return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
        }
    }

    public static class LogHelper
    {
        /// <summary>Logs through the host's logger factory, under the source's type.</summary>
        public static void LogMessage(this object source, LogLevel level, string message)
        {
            var factory = Environment.GetService<ILoggerFactory>();
            if (factory != null)
                factory.CreateLogger(source.GetType()).Log(level, message);
            else
                Console.Error.WriteLine($"{level}: {source.GetType().Name}: {message}");
        }
    }

    public static class AsyncHelper
    {
        public static T AsyncResult<T>(this Task<T> task) => task.GetAwaiter().GetResult();
    }

    public static class WebHelper
    {
        /// <summary>
        /// Downloads url into target, reporting the bytes received and the length the server gave (0 when
        /// it gave none); updateRequest may change the request before it is sent.
        /// </summary>
        public static async Task RecieveUrlWithProgressAsync(string url, Stream target, Func<long, long, Task>? onProgress = null,
            Func<HttpRequestMessage, HttpClient, HttpRequestMessage>? updateRequest = null)
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (updateRequest != null)
                request = updateRequest(request, client);
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            using var source = await response.Content.ReadAsStreamAsync();
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (onProgress != null)
                    await onProgress(received, total);
            }
        }
    }

    /// <summary>The fluent calls with which an editable describes its fields.</summary>
    public static class EditableHelpers
    {
        public static string GetName(LambdaExpression expression)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }

        public static EditableFieldInfo<T> GetField<T>(this IEnumerable<EditableFieldInfo> fields, Expression<Func<T, object?>> expression) =>
            (EditableFieldInfo<T>)fields.First(f => f.Name == GetName(expression));

        public static F WithTitle<F>(this F field, string title) where F : EditableFieldInfo { field.Title = title; return field; }

        public static F WithGroup<F>(this F field, string group) where F : EditableFieldInfo { field.Group = group; return field; }

        public static F WithoutLabel<F>(this F field) where F : EditableFieldInfo { field.ShowLabel = false; return field; }

        public static F WithNotNull<F>(this F field, string message) where F : EditableFieldInfo { field.NotNullMessage = message; return field; }

        public static F WithEditor<F>(this F field, EditFieldType editor = EditFieldType.Html) where F : EditableFieldInfo { field.Editor = editor; return field; }

        public static F WithoutGrid<F>(this F field) where F : EditableFieldInfo { field.ShowInGrid = false; return field; }

        public static F WithGrid<F>(this F field, int order = 0, GridFieldType type = GridFieldType.Text, string? width = null, bool sortable = true) where F : EditableFieldInfo
        {
            field.ShowInGrid = true;
            field.GridOrder = order;
            field.GridType = type;
            field.GridWidth = width;
            field.GridSortable = sortable;
            return field;
        }

        public static EditableFieldInfo<T> WithGridTemplate<T>(this EditableFieldInfo<T> field, Func<T, object?> template)
        {
            field.GridTemplate = item => template((T)item);
            return field;
        }

        public static EditableFieldInfo WithGridTemplate<T>(this EditableFieldInfo field, Func<T, object?> template)
        {
            field.GridTemplate = item => template((T)item);
            return field;
        }

        public static EditableFieldInfo WithLookupEditor<C>(this EditableFieldInfo field, Func<ContentLookupOptions<C>, ContentLookupOptions<C>> setup) where C : ContentBase
        {
            field.Editor = EditFieldType.Lookup;
            field.EditorOptions = setup(new ContentLookupOptions<C>());
            return field;
        }

        public static EditableFieldInfo WithMultiObjectEditor<C>(this EditableFieldInfo field, Action<MultiObjectEditorOptions<C>> setup) where C : ContentBase
        {
            var options = new MultiObjectEditorOptions<C>();
            setup(options);
            field.Editor = EditFieldType.MultiObject;
            field.EditorOptions = options;
            return field;
        }
    }
}
