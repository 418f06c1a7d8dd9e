/*
 * Answers the app domain's ResourceResolve event with assemblies that are loaded on first use.
 * Register attaches the handler. On each event, CreateLibsIfNeeded builds the name table once,
 * under a lock on this assembly. The handler then returns the matching LazyAssembly's assembly
 * only when the requested name is in the table and a method of this assembly is on the call stack;
 * otherwise it returns null. Each LazyAssembly caches what Assembly.Load returns for its stored
 * name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

internal static class EmbeddedAssemblyResolver
{
    private static readonly Assembly _Assembly;
    /// <summary>
    /// Null until the first resolve event. It is volatile so that the unlocked null check sees a
    /// fully built dictionary that another thread published.
    /// </summary>
    private static volatile Dictionary<string, LazyAssembly> Libs;

    static EmbeddedAssemblyResolver()
    {
        // ReSharper disable once PossibleNullReferenceException
        _Assembly = typeof (EmbeddedAssemblyResolver).Assembly;
    }

    internal static void Register()
    {
        AppDomain.CurrentDomain.ResourceResolve += CurrentDomain_ResourceResolve;
    }

    static Assembly CurrentDomain_ResourceResolve(object sender, ResolveEventArgs e)
    {
        CreateLibsIfNeeded();
        LazyAssembly record;
        // The table lookup runs first, so the stack walk only happens for names that are in the
        // table.
        return Libs.TryGetValue(e.Name, out record) && CheckIfAssemblyCanBeLoaded() ? record.GetAssembly() : null;
    }

    /// <summary>
    /// Creates the Libs field if it hasn't already been created.
    /// </summary>
    private static void CreateLibsIfNeeded()
    {
        if (Libs != null)
            return;

        Monitor.Enter(_Assembly);
        try
        {
            // Checked again under the lock because another thread may have built the table while
            // this one waited.
            if (Libs != null)
                return;

            // Entries are separated by ':' and fields within an entry by '|'. The first field is
            // the name passed to Assembly.Load, and every later field is a lookup key for that
            // entry.
            const string ResourceNames =
                "AudioNote.AudioNote.lib.x86.PresentIt.dll|AudioNote.AudioNote.lib.x86.PresentIt.dll:AudioNote.AudioNote.lib.x86.NAudio.dll|AudioNote.AudioNote.lib.x86.NAudio.dll";
            string[] names = ResourceNames.Split(':');
            int len = names.Length;

            var newLibs = new Dictionary<string, LazyAssembly>(2, StringComparer.Ordinal);
            for (int i = 0; i != len; ++i)
            {
                string name = names[i];
                string[] parts = name.Split('|');
                var record = new LazyAssembly(parts[0]);
                // Starts at 1, so the load name is a key only when it is repeated after itself, as
                // each entry here does.
                for (int j = 1, count = parts.Length; j != count; j++)
                {
                    string part = parts[j];
                    // Dictionary.Add throws if the same key appears twice in ResourceNames.
                    newLibs.Add(part, record);
                }
            }
            // Published only after it is complete, so readers that skip the lock never see a
            // partly filled table.
            Libs = newLibs;
        }
        finally
        {
            Monitor.Exit(_Assembly);
        }
    }

    /// <summary>
    /// Checks whether a method of this assembly is on the call stack, since assemblies may only be loaded on its behalf.
    /// </summary>
    /// <returns></returns>
    private static bool CheckIfAssemblyCanBeLoaded()
    {
        try
        {
            StackFrame[] stackFrames = new StackTrace().GetFrames();
            if (stackFrames == null)
                return true;

            // Starts at 2 to skip frames 0 and 1: this method and its caller,
            // CurrentDomain_ResourceResolve.
            for (int i = 2; i < stackFrames.Length; i++)
            {
                StackFrame frame = stackFrames[i];
                if (frame.GetMethod().Module.Assembly == _Assembly)
                    return true;
            }
            return false;
        }
        catch
        {
            // Any failure while walking the stack allows the load.
            return true;
        }
    }

    private sealed class LazyAssembly
    {
        readonly string ResourceName;
        private volatile Assembly Assembly;

        internal LazyAssembly(string name)
        {
            ResourceName = name;
        }

        internal Assembly GetAssembly()
        {
            // Double-checked: the volatile field is read without the lock, and only a thread that
            // still finds it null after taking the lock calls Assembly.Load.
            if (Assembly == null)
                lock (this)
                    if (Assembly == null)
                        Assembly = Assembly.Load(ResourceName);
            return Assembly;
        }
    }
}
