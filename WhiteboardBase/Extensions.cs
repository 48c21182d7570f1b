using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WhiteboardBase
{
    public static class StringExtensions
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Groups the characters of <paramref name="text"/> by <paramref name="groupSize"/> with
        /// <paramref name="separator"/> between the groups, cut at <paramref name="maxLength"/>
        /// characters: "123456789" with (3, "-", 7) gives "123-456". Separators already in the
        /// text and blanks are dropped first.
        /// </summary>
        public static string FormatToSerialString(this string text, int groupSize, string separator, int maxLength)
        {
            var plain = new string((text ?? "").Replace(separator, "").Where(c => !char.IsWhiteSpace(c)).ToArray());
            var result = new StringBuilder();
            for (int i = 0; i < plain.Length; i++)
            {
                if (i > 0 && i % groupSize == 0)
                    result.Append(separator);
                result.Append(plain[i]);
            }
            return result.Length > maxLength ? result.ToString(0, maxLength) : result.ToString();
        }

        /// <summary>
        /// The part after the last <paramref name="separator"/>, starting with it when
        /// <paramref name="includeSeparator"/> is set; the whole text when there is none.
        /// </summary>
        public static string RightToLast(this string text, string separator, bool includeSeparator)
        {
            int index = text.LastIndexOf(separator, StringComparison.Ordinal);
            if (index < 0)
                return text;
            return text.Substring(includeSeparator ? index : index + separator.Length);
        }

        /// <summary>
        /// The part before the first <paramref name="separator"/>, ending with it when
        /// <paramref name="includeSeparator"/> is set; the whole text when there is none.
        /// </summary>
        public static string LeftToFirst(this string text, string separator, bool includeSeparator)
        {
            int index = text.IndexOf(separator, StringComparison.Ordinal);
            if (index < 0)
                return text;
            return text.Substring(0, includeSeparator ? index + separator.Length : index);
        }

        /// <summary>A text of <paramref name="length"/> pieces drawn at random from <paramref name="chars"/>.</summary>
        public static string GenerateRandomKey(int length, params string[] chars)
        {
            var result = new StringBuilder();
            lock (random)
            {
                for (int i = 0; i < length; i++)
                    result.Append(chars[random.Next(chars.Length)]);
            }
            return result.ToString();
        }

        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }

        /// <summary>The text as an absolute URI, or null when it is empty.</summary>
        public static Uri ToUri(this string text)
        {
            return string.IsNullOrEmpty(text) ? null : new Uri(text, UriKind.Absolute);
        }

        /// <summary>The text as a Guid, or Guid.Empty when it is not one.</summary>
        public static Guid ToGuid(this string text)
        {
            return Guid.TryParse(text, out var guid) ? guid : Guid.Empty;
        }
    }

    public static class ObjectExtensions
    {
        public static string ToString(this object value, string defaultValue)
        {
            return value?.ToString() ?? defaultValue;
        }

        /// <summary>
        /// Copies every readable property of <paramref name="source"/> to the writable property of
        /// <paramref name="target"/> with the same name and a type that takes the value.
        /// </summary>
        public static void CopyPropertiesFrom(this object target, object source)
        {
            if (target == null || source == null)
                return;
            foreach (var from in source.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var to = target.GetType().GetProperty(from.Name);
                if (to != null && to.CanWrite && to.GetSetMethod() != null && to.GetIndexParameters().Length == 0
                    && to.PropertyType.IsAssignableFrom(from.PropertyType))
                {
                    to.SetValue(target, from.GetValue(source));
                }
            }
        }
    }

    public static class TaskExtensions
    {
        /// <summary>Cancels, ignoring a source that is already disposed.</summary>
        public static void TryCancel(this CancellationTokenSource cts)
        {
            try
            {
                cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>Waits for the task, or throws OperationCanceledException as soon as the token is cancelled.</summary>
        public static async Task WithCancellation(this Task task, CancellationToken cancel)
        {
            var cancelled = new TaskCompletionSource<bool>();
            using (cancel.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(task, cancelled.Task) != task)
                    throw new OperationCanceledException(cancel);
            }
            await task;
        }

        /// <summary>Lets the task run on its own; with <paramref name="logErrors"/> its failure is logged.</summary>
        public static async void Forget(this Task task, bool logErrors)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                if (logErrors)
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
            }
        }
    }

    /// <summary>A lock that can be awaited; TryRelease frees it only when it is held.</summary>
    public class SingleSemaphore
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public Task WaitAsync(CancellationToken cancel = default(CancellationToken)) => this.semaphore.WaitAsync(cancel);

        public void TryRelease()
        {
            lock (this.semaphore)
            {
                if (this.semaphore.CurrentCount == 0)
                    this.semaphore.Release();
            }
        }
    }
}
