using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Redacts a Unity player log before it ever leaves the machine.
///
/// File paths are cut down to their last segment, so folder names such as
/// the user's profile folder do not travel. Email addresses and IPv4
/// addresses are masked, and the machine's username is masked wherever it
/// still appears.
///
/// This returns a new string; the log on disk is not touched.
/// </summary>
public static class LogRedactor
{
    public const string UserToken = "<user>";
    public const string EmailToken = "<email>";
    public const string IpToken = "<ip>";

    /// <summary>
    /// Returns a copy of the log with personal details removed.
    /// </summary>
    public static string Redact(string log)
    {
        if (string.IsNullOrEmpty(log))
        {
            return "";
        }

        try
        {
            var sb = new StringBuilder(log.Length);
            // CRLF is folded to LF first so a Windows log does not leave a stray \r at the end of
            // each line.
            string[] lines = log.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                sb.Append(RedactLine(lines[i]));

                // Every line, the last one included, ends with a newline.
                sb.Append('\n');
            }

            string redacted = sb.ToString();

            // Drop the machine's username anywhere it survived.
            string user = CurrentUserName();
            // Names shorter than three characters are skipped so a short name does not mask common
            // letter runs throughout the log.
            if (!string.IsNullOrEmpty(user) && user.Length >= 3)
            {
                // Runs over the whole joined text after the per-line passes, to catch the name
                // where it appears outside a path, for example in a message.
                redacted = Regex.Replace(redacted, Regex.Escape(user), UserToken,
                    RegexOptions.IgnoreCase);
            }

            return redacted;
        }
        catch (Exception e)
        {
            // Redaction that fails must fail closed: send nothing rather than
            // send something that has not been cleaned.
            Debug.LogWarning("[LogRedactor] Redaction failed; sending nothing. " + e.Message);
            // An empty string here is what BuildJson treats as "do not send".
            return "";
        }
    }

    /// <summary>
    /// Redacts one line. Paths keep only their last segment; email and IP
    /// addresses are masked outright.
    /// </summary>
    public static string RedactLine(string line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return line;
        }

        // Windows drive paths: C:\folder\...\file -> file
        line = Regex.Replace(line,
            @"[A-Za-z]:\\(?:[^\\/:*?""<>|\r\n]+\\)*([^\\/:*?""<>|\r\n]*)",
            "$1");

        // UNC paths: \\server\share\...\file -> file
        line = Regex.Replace(line,
            @"\\\\[^\\/:*?""<>|\r\n]+\\(?:[^\\/:*?""<>|\r\n]+\\)*([^\\/:*?""<>|\r\n]*)",
            "$1");

        // Unix-style paths: /folder/.../file -> file
        line = Regex.Replace(line,
            @"(?<![\w.])/(?:[^\s/:*?""<>|]+/)+([^\s/:*?""<>|]*)",
            "$1");

        // Email addresses.
        line = Regex.Replace(line,
            @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
            EmailToken);

        // IPv4 addresses, local and public alike.
        line = Regex.Replace(line,
            @"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b",
            IpToken);

        return line;
    }

    /// <summary>
    /// The current user's name, from the environment, or from the profile
    /// folder's name when the environment gives none. Empty if neither works.
    /// </summary>
    public static string CurrentUserName()
    {
        try
        {
            string user = Environment.UserName;
            if (!string.IsNullOrEmpty(user))
            {
                return user;
            }
        }
        catch (Exception)
        {
            // Fall through to the profile folder below.
        }

        try
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile))
            {
                // The trailing separator is trimmed first because GetFileName on "/home/x/" would
                // return empty.
                return System.IO.Path.GetFileName(profile.TrimEnd(System.IO.Path.DirectorySeparatorChar));
            }
        }
        catch (Exception)
        {
        }

        return "";
    }
}
