using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;

namespace Calsavel;

/// <summary>A settings file that will not read straight away does not decide a
/// thing on its own; and when what is read is the defaults, the shell does not
/// write it back, because that would overwrite the user's own file with the
/// defaults the moment a read lost.</summary>
public static class SoloSettingsRead
{
    /// <summary>A file held by a close that has not finished is the case this is
    /// read for; each throw waits out the hold where there are retries to spend.</summary>
    public static int TryForMs = 1000;

    /// <summary>The settings objects this read returned as a fallback, so the
    /// write-back can tell its own in from a caller's. A weak table rather than an
    /// object on the settings type: a saved file would carry that marker as if it
    /// were the user's.</summary>
    private static readonly ConditionalWeakTable<object, object> unread = new();

    /// <summary>
    /// Always returns an object and never throws: a missing, held, unreadable or malformed file
    /// gives defaults.
    /// </summary>
    public static T Load<T>(string path) where T : class, new()
    {
        long start = Environment.TickCount64;
        Exception? last = null;
        while (true)
        {
            try
            {
                // A literal JSON null deserialises to null, so it falls back to defaults too.
                return File.Exists(path)
                    ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T()
                    : new T();
            }
            catch (FileNotFoundException) { return new T(); }
            catch (DirectoryNotFoundException) { return new T(); }
            catch (Exception ex)
            {
                last = ex;
                // Bad JSON is final, so it is not retried. Other failures retry every 25 ms until
                // TryForMs (1000 ms by default) has passed since the first try.
                if (ex is not JsonException && Environment.TickCount64 - start <= TryForMs)
                {
                    Thread.Sleep(25);
                    continue;
                }
                break;
            }
        }
        Log.Write($"settings: {path} could not be read ({last?.GetType().Name}: {last?.Message}); " +
                  "the defaults are used for now and not saved over it");
        var fallback = new T();
        // A file really still there (held by a reader that would not let go, or
        // not ours to read) is what the defaults must not be saved over. One gone
        // for good has nothing to protect.
        if (last is IOException or UnauthorizedAccessException)
            unread.AddOrUpdate(fallback, fallback);
        return fallback;
    }

    /// <summary>Whether the shell may write this object into that file. It may
    /// once it has been read; the object that came back from a failed read may
    /// not be, because it holds the defaults.</summary>
    public static bool MaySave(object settings, string path)
    {
        bool unread = settings is not null && SoloSettingsRead.unread.TryGetValue(settings, out _);
        // A null object, or one read successfully, may always be saved. A failed read's defaults
        // may be saved once the file is gone, since then nothing is overwritten.
        if (!unread || !File.Exists(path)) return true;
        Log.Write("settings: not saved over " + path + ": these are the defaults of a read that failed");
        return false;
    }
}
