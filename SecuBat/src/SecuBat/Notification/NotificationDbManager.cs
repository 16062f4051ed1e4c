/*
 * Records notification runs and single notifications through two stored procedures via the
 * Enterprise Library data block, returning each new row id from an output parameter. A run is
 * created first, and its id is passed to NewNotification for every message belonging to it. Both
 * methods create a database from the default configuration on each call. They return -1 when the
 * procedure reports no affected rows.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using Microsoft.Practices.EnterpriseLibrary.Data;


namespace SecuBat.Notification
{
	/// <summary>
	/// Summary description for NotificationDbManager.
	/// </summary>
	public class NotificationDbManager
	{
		public NotificationDbManager()
		{
			
		}
		#region ENotificationRun Methods
		public static int NewNotificationRun(string name, DateTime beginTime, DateTime endTime)
		{
			int returnValue=-1;
			Database db = DatabaseFactory.CreateDatabase();
			DbCommand dbCommand = db.GetStoredProcCommand("newENotificationRun");
			db.AddInParameter(dbCommand, "@i_Name", DbType.String, name);
			db.AddInParameter(dbCommand, "@i_StartTime", DbType.DateTime, beginTime );
		
			// DateTime.MinValue marks a run without an end time and is stored as NULL.
			if(endTime!=DateTime.MinValue)
			{
				db.AddInParameter(dbCommand, "@i_EndTime", DbType.DateTime, endTime);
			}
			else
			{
				db.AddInParameter(dbCommand, "@i_EndTime", DbType.DateTime, DBNull.Value);
			}
			
			db.AddOutParameter(dbCommand, "@o_id", DbType.Int32, 4);
			
			// The output id is read only when ExecuteNonQuery reports a positive row count;
			// otherwise the method returns -1.
			if(db.ExecuteNonQuery(dbCommand)>0)
			{
				returnValue = (int)db.GetParameterValue(dbCommand, "o_id");
			}
			return returnValue;
		}
		#endregion
		#region ENotification Methods
		/// <summary>
		/// Success and error text are stored as given, whether or not a send time is known.
		/// </summary>
		public static int NewNotification(int notificationRunId, int attackId, string domain, string pageUrl, string recipients, bool success, DateTime sendTime, string error)
		{
			int returnValue=-1;
			
			
			Database db = DatabaseFactory.CreateDatabase();
			DbCommand dbCommand = db.GetStoredProcCommand("newENotification");
			db.AddInParameter(dbCommand, "@i_IDNotificationRun", DbType.Int32, notificationRunId);
			db.AddInParameter(dbCommand, "@i_IDAttack", DbType.Int32, attackId );
			db.AddInParameter(dbCommand, "@i_Host", DbType.String, domain );
			db.AddInParameter(dbCommand, "@i_PageUrl", DbType.String, pageUrl );
			db.AddInParameter(dbCommand, "@i_Recipients", DbType.String, recipients );
			db.AddInParameter(dbCommand, "@i_Success", DbType.Boolean, success );
			
			// A sendTime of DateTime.MinValue means no send time and is stored as NULL.
			if(sendTime!=DateTime.MinValue)
			{
				db.AddInParameter(dbCommand, "@i_SendTime", DbType.DateTime, sendTime);
			}
			else
			{
				db.AddInParameter(dbCommand, "@i_SendTime", DbType.DateTime, DBNull.Value);
			}

			db.AddInParameter(dbCommand, "@i_Error", DbType.String, error);
			
			db.AddOutParameter(dbCommand, "@o_id", DbType.Int32, 4); 


			if(db.ExecuteNonQuery(dbCommand)>0)
			{
				returnValue = (int)db.GetParameterValue(dbCommand, "o_id");
			}
			return returnValue;
		}

		#endregion
	}
}
