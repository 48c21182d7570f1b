using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace WhiteboardBase
{
    /// <summary>
    /// Delivers named messages to the delegates registered under that name. A delegate receives the
    /// arguments of <see cref="NotifyAsync"/>; one that returns a Task is awaited.
    /// </summary>
    public class Messenger
    {
        private class Registration
        {
            public object Owner;
            public string Name;
            public Delegate Action;
        }

        private readonly List<Registration> registrations = new List<Registration>();

        public static Messenger Default { get; } = new Messenger();

        public void RegisterAction(object owner, string name, Delegate action)
        {
            lock (this.registrations)
            {
                this.registrations.Add(new Registration { Owner = owner, Name = name, Action = action });
            }
        }

        public void UnregisterAction(object owner)
        {
            lock (this.registrations)
            {
                this.registrations.RemoveAll(r => r.Owner == owner);
            }
        }

        public async Task NotifyAsync(string name, params object[] args)
        {
            Delegate[] actions;
            lock (this.registrations)
            {
                actions = this.registrations.Where(r => r.Name == name).Select(r => r.Action).ToArray();
            }
            foreach (var action in actions)
            {
                object result;
                try
                {
                    result = action.DynamicInvoke(args);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    throw;
                }
                if (result is Task task)
                    await task;
            }
        }
    }

    /// <summary>
    /// Holds the one instance of each service the program registers at start.
    /// </summary>
    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public static ServiceLocator Default { get; } = new ServiceLocator();

        public void Register<T>(T service) where T : class
        {
            lock (this.services)
            {
                this.services[typeof(T)] = service;
            }
        }

        /// <summary>Returns the registered instance, or null when none is.</summary>
        public T Resolve<T>() where T : class
        {
            lock (this.services)
            {
                return this.services.TryGetValue(typeof(T), out var service) ? (T)service : null;
            }
        }
    }

    public interface ILogger
    {
        void Error(Exception ex);
    }

    /// <summary>Appends each entry, with its time, to a text file.</summary>
    public class FileLogger : ILogger
    {
        private readonly string path;

        public FileLogger(string path)
        {
            this.path = FileUtils.GetAbsolutePath(path);
        }

        public void Error(Exception ex)
        {
            lock (this)
            {
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(this.path));
                    System.IO.File.AppendAllText(this.path, DateTimeOffset.Now.ToString("o") + " " + ex + Environment.NewLine);
                }
                catch (System.IO.IOException)
                {
                }
            }
        }
    }
}
