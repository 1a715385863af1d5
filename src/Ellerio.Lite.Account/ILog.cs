/*
 * Logging contract whose implementers supply only Write; the default methods Debug through Fatal
 * forward to it with a fixed level, and NullLog discards everything.
 */
namespace Ellerio.Lite.Account;

public interface ILog
{
 void Write(LogLevel level,string message,Exception ex=null);
 public void Debug(string m){Write(LogLevel.Debug,m);}
 public void Info(string m){Write(LogLevel.Info,m);}
 public void Warn(string m,Exception ex=null){Write(LogLevel.Warn,m,ex);}
 public void Error(string m,Exception ex=null){Write(LogLevel.Error,m,ex);}
 public void Fatal(string m,Exception ex=null){Write(LogLevel.Fatal,m,ex);}
}

sealed class NullLog:ILog
{
 public void Write(LogLevel level,string message,Exception ex=null){}
}
