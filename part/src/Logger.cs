/*
 * Writes timestamped lines to the console through one shared instance, each prefixed with the time
 * to the microsecond, a one-letter level code and the managed thread id. write does not filter by
 * the stored level, so callers compare getLevel against a level before building a message.
 */
using System;
using System.Text;

class Logger
{
    public enum Level
    {
        /// <summary>
        /// Values rise with verbosity, so a check such as getLevel() &gt;= L_DEBUG passes only at
        /// the debug level.
        /// </summary>
        L_NONE = 0,
        L_ERROR = 1,
        L_WARNING = 2,
        L_INFO = 3,
        L_DEBUG = 4
    }

    private static Logger instance = new Logger();

    private Level level;

    public Logger()
    {
        level = Level.L_NONE;
    }

    public void init(Level level)
    {
        this.level = level;
    }
    public Level getLevel()
    {
        return level;
    }

    public void write(Level level, String msg)
    {
        StringBuilder buffer = new StringBuilder(msg.Length + 50);
        writeTitle(level, buffer);
        buffer.Append(msg);
        Console.WriteLine(buffer);
    }

    public static Logger getInstance()
    {
        return instance;
    }

    void writeTitle(Level level, StringBuilder text)
    {
        // Any level without a case, such as L_NONE, is marked 'X'.
        char titleChar = 'X';
        switch (level)
        {
            case Level.L_ERROR: titleChar = 'E'; break;
            case Level.L_WARNING: titleChar = 'W'; break;
            case Level.L_INFO: titleChar = 'I'; break;
            case Level.L_DEBUG: titleChar = 'D'; break;
        }

        DateTime timestamp = DateTime.Now;
        
        text.AppendFormat("{0} KENWOOD NXDN ({1} | {2}): ",
            timestamp.ToString("HH:mm:ss.ffffff"),
            titleChar,
            System.Threading.Thread.CurrentThread.ManagedThreadId);
    }
}
