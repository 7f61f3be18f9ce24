using System;
using System.Reflection;

// Logs the command-line arguments, one to a line, as one message, then a caught exception that
// carries an inner exception. LogHelper puts the config and the log in the working folder.
LogHelper.Info(MethodBase.GetCurrentMethod(), args);
try
{
    throw new ApplicationException("outer failure", new InvalidOperationException("inner failure"));
}
catch (ApplicationException ex)
{
    LogHelper.Error(MethodBase.GetCurrentMethod(), ex, "caught by the example");
}
