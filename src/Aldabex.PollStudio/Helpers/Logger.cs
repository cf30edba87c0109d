/*
 * Writes every entry both to log4net, as an error when Level is 3 or above and as info otherwise,
 * and then to storage through LogDAL. The string overload builds the entry with a UTC timestamp,
 * and LogException logs at level 3 with the location as the reference.
 */
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Models;
using log4net;
using System;
using System.Collections.Generic;

namespace Aldabex.PollStudio.Helpers
{
	public static class Logger
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(Logger));

		public static void Log(Log entry)
		{
			var text = entry.Message + (entry.Reference == null ? "" : " [" + entry.Reference + "]");
			if (entry.Level >= 3)
				log.Error(text);
			else
				log.Info(text);

			new LogDAL().Save(new List<Log> { entry });
		}

		public static void Log(string message, int level, Exception ex = null, string reference = null, string uId = null, int? respId = null)
		{
			Log(new Log()
			{
				Level = level,
				Message = message,
				Exception = ex == null ? null : ex.ToString(),
				Reference = reference,
				UId = uId,
				RespId = respId,
				CreatedOn = DateTime.UtcNow
			});
		}

		public static void LogException(string where, Exception ex)
		{
			Log(where + ": " + ex.Message, 3, ex, where);
		}
	}
}
