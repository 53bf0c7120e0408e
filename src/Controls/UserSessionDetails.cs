/*
 * Loads user session rows from the database into UserSessionDetails objects, each pairing a user
 * and workstation identifier with their names. Select opens the shared Global connection if
 * needed, fills a DataSet through a SqlDataAdapter, and builds one object per row of the first
 * table via the internal row constructor. On any exception it logs and returns null rather than a
 * list.
 */
namespace InstallWizard.Controls
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;

	public class UserSessionDetails
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Guid userGuid;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private Guid workStationGuid;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string userName;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private string workstationName;
		public Guid UserGuid
		{
			get => userGuid;
			set => userGuid = value;
		}

		public Guid WorkStationGuid
		{
			get => workStationGuid;
			set => workStationGuid = value;
		}

		public string UserName
		{
			get => userName;
			set => userName = value;
		}

		public string WorkstationName
		{
			get => workstationName;
			set => workstationName = value;
		}

		/// <summary>
		/// Columns are read by position: 0 and 1 must hold Guid values, 2 and 3 strings, and a
		/// DBNull in any of them makes its cast throw.
		/// </summary>
		internal UserSessionDetails(System.Data.DataRow row)
		{
			rE4lpnT863QnijKQK5.hHEYokUTtehNq5ji0d.CQC9x8fzf9e4K();
			UserGuid = (Guid)row[0];
			WorkStationGuid = (Guid)row[1];
			UserName = (string)row[2];
			WorkstationName = (string)row[3];
		}

		public static List<UserSessionDetails> Select()
		{
			try
			{
				// Select never closes the shared connection, so later callers reuse it open.
				if (Global.SqlConnection.State != System.Data.ConnectionState.Open)
					Global.SqlConnection.Open();

				List<UserSessionDetails> userSessionDetails = new List<UserSessionDetails>();

				Microsoft.Data.SqlClient.SqlDataAdapter sqlDataAdapter = new Microsoft.Data.SqlClient.SqlDataAdapter(dg3ypDAonQcOidMs0w.WP6RZJql8gZrNhVA9v.L3hoFlcqP6(37302), Global.SqlConnection);
				System.Data.DataSet dataSet = new System.Data.DataSet();

				sqlDataAdapter.Fill(dataSet);

				// A result with no rows still returns the empty list, so callers see an empty list
				// for no sessions and null only for failure.
				if (dataSet?.Tables?[0]?.Rows?.Count > 0)
				{
					foreach (System.Data.DataRow dataRow in dataSet.Tables[0].Rows)
						userSessionDetails.Add(new UserSessionDetails(dataRow));

					return userSessionDetails;
				}

				return userSessionDetails;
			}
			catch (Exception ex)
			{
				Global.WriteDebugLog(dg3ypDAonQcOidMs0w.WP6RZJql8gZrNhVA9v.L3hoFlcqP6(37726));
				Global.WriteErrorLog(ex);
				// Both logs are written before this, so callers need not log the failure again.
				return null;
			}
		}
	}
}
