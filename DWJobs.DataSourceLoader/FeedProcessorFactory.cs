/*
 * Chooses the loader for a table load by its data source type: file, SQL or source-loader task.
 * Each loader gets the staging database and the application log, and the SQL loader also gets the
 * non-initial-full-load flag.
 */
using System;
using DWJobs.Common;
using AppEnvironment = DWJobs.Common.AppEnvironment;

namespace DWJobs.DataSourceLoader
{
	public static class FeedProcessorFactory
	{
		#region Public member functions

		/// <summary>
		/// ProcessFeed.DoFeedLoad also calls this method, so that each worker thread gets its own
		/// loader instance. A data source type not matched here throws InvalidOperationException.
		/// </summary>
		public static IProcessFeed Create(TableLoadAction tableLoadAction, StagingDatabase db)
		{
			//which feed type is this?
			if (tableLoadAction.DataSourceType == TableLoadAction.LoaderDataSourceType.FileDataSource)
				return new FileLoader(tableLoadAction, db, AppEnvironment.AppConfiguration.Log);
			else if (tableLoadAction.DataSourceType == TableLoadAction.LoaderDataSourceType.SqlDataSource)
				return new SqlServiceLoader(tableLoadAction, db, AppEnvironment.AppConfiguration.IsNonInitialFullLoad, AppEnvironment.AppConfiguration.Log);
			else if (tableLoadAction.DataSourceType == TableLoadAction.LoaderDataSourceType.SourceLoaderDataSource)
				return new SourceLoaderTaskExecutor(tableLoadAction, db, AppEnvironment.AppConfiguration.Log);
			else
				throw new System.InvalidOperationException("Unsupported data source: " + tableLoadAction.DataSourceType.ToString());
		}

		#endregion
	}
}
