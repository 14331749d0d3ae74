// Stand-in for the host application's framework (NationalInstruments.Core): only the members the
// plug-in calls, so that it builds and runs outside the host.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NationalInstruments.Core
{
    public abstract class Disposable : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                DisposeUnmanagedResources();
            }
        }

        protected virtual void DisposeUnmanagedResources()
        {
        }
    }

    public enum Priority
    {
        BelowNormal
    }

    public enum AsyncTaskPriority
    {
        Low
    }

    public interface IScheduledActivityManager
    {
        BackgroundAwaitable ContinueOnBackground(Priority priority, string activityName);
        BackgroundAwaitable ContinueOnBackground(AsyncTaskPriority priority);
    }

    /// <summary>
    /// Awaiting this resumes the awaiting method on a thread-pool thread.
    /// </summary>
    public struct BackgroundAwaitable : INotifyCompletion
    {
        public BackgroundAwaitable GetAwaiter()
        {
            return this;
        }

        public bool IsCompleted
        {
            get { return false; }
        }

        public void OnCompleted(Action continuation)
        {
            ThreadPool.QueueUserWorkItem(state => continuation());
        }

        public void GetResult()
        {
        }
    }

    /// <summary>
    /// The host's scheduler; the host hands it to the plug-ins it composes.
    /// </summary>
    public class ScheduledActivityManager : IScheduledActivityManager
    {
        public BackgroundAwaitable ContinueOnBackground(Priority priority, string activityName)
        {
            return new BackgroundAwaitable();
        }

        public BackgroundAwaitable ContinueOnBackground(AsyncTaskPriority priority)
        {
            return new BackgroundAwaitable();
        }
    }

    public static class AsyncHelpers
    {
        public static void SynchronouslyWait(Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }

    public static class ResourceHelpers
    {
        /// <summary>
        /// Names the resource as "resource:Assembly/path".
        /// </summary>
        public static Uri MakeResourceUri(Type type, string resourcePath)
        {
            return new Uri("resource:" + type.Assembly.GetName().Name + "/" + resourcePath);
        }
    }

    /// <summary>
    /// An icon as the host draws it: the XML of the glyph resource and where it came from.
    /// </summary>
    public class NineGridData
    {
        public Uri Source { get; private set; }
        public XDocument Glyph { get; private set; }

        public static NineGridData FromUri(Uri uri)
        {
            string path = uri.AbsolutePath;
            int split = path.IndexOf('/');
            Assembly assembly = Assembly.Load(path.Substring(0, split));
            string resourceName = path.Substring(split + 1);
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new ArgumentException("No resource " + resourceName + " in " + assembly.FullName, nameof(uri));
                }
                return new NineGridData { Source = uri, Glyph = XDocument.Load(stream) };
            }
        }
    }
}
