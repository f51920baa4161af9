/*
 * Helps tests drive forms. Run executes work on a new STA thread, waits for it, and rethrows any
 * failure wrapped. Get and Call reach private instance fields and parameterless methods by name
 * through reflection.
 */
using System;
using System.Reflection;
using System.Threading;

namespace PrivoRa.Tests
{
    /// <summary>Drives a page the way its buttons do: on a single-threaded apartment, through its own fields and methods.</summary>
    static class Pages
    {
        public static void Run(Action work)
        {
            Exception error = null;
            var t = new Thread(() => { try { work(); } catch (Exception ex) { error = ex; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            t.Join();
            // The page's exception becomes the InnerException, so its type and stack stay visible.
            if (error != null) throw new Exception("on the page's thread", error);
        }

        public static T Get<T>(object page, string field)
        {
            // A misspelled field name makes GetField return null, so the call fails with a
            // NullReferenceException.
            return (T)page.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
        }

        public static object Call(object page, string method)
        {
            return page.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(page, null);
        }
    }
}
