/*
 * Turns the rows of a SQL Server table, described by a SQL-type data source in the chart
 * configuration, into the point arrays of one chart series. BuildSeries reads column names,
 * grouping and axis settings from the data source parameters. It builds a SELECT over the x, y and
 * optional label columns, and binds any [QueryString:name] placeholders in the configured WHERE
 * clause to SqlParameters filled from the page url. The fetched rows become typed [x, y] or [x, y,
 * label] arrays, which are then passed through, grouped per distinct x value, or grouped into date
 * buckets, with a sum, average, count or percent as y. BindQueryStringPlaceholder does the
 * placeholder rewrite, FormatXValue gives non-number x values their text form, and failures inside
 * the query and grouping are logged through TraceLogger.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using System.Web;
using System.Data.SqlClient;

namespace Prirador.SharePoint.Chart
{
	/// <summary>
	/// Reads chart points from a SQL table data source.
	/// </summary>
	internal class ChartDataLoader
	{
		///<summary>Builds the series points for the given data source.</summary>
		///<param name="config">Data source configuration</param>
		///<param name="dataSourceId">Id of the data source to use</param>
		///<param name="chartType">Chart type</param>
		///<param name="pageUrl">Page url whose query string fills the WHERE clause placeholders</param>
		///<returns>List of points or null</returns>
		internal static List<object[]> BuildSeries(DataSourceConfig config, Guid dataSourceId, string chartType, string pageUrl)
		{
			// Stays null when the data source is missing or not of SQL type, when no row has
			// usable x and y values, or when an exception occurs before the points stage. Callers
			// therefore get null, not an empty list, in those cases.
			List<object[]> pointsList = null;

			if (config != null && dataSourceId != Guid.Empty)
			{

				DataSourceSetting ds = null;
				// The loop does not stop at a match, so if two entries share the ID, the last one
				// is used.
				foreach (DataSourceSetting dataSource in config.DataSources)
				{
					if (dataSource.ID == dataSourceId)
					{
						ds = dataSource;
					}
				}


				// The type is stored as a string and compared with the enum member's name. Any
				// other data source type leaves pointsList null.
				if (ds != null && ds.DataSourceType == DataSourceType.SQLList.ToString())
				{

					string ConnectionString = ChartHelper.BuildConnectionString(ds);

					// xAxisField and yAxisField are the column names used to read each result row;
					// each is empty when its key is absent.
					string xAxisField = string.Empty;
					if (ds.DataSourceParams.ContainsKey("XAxisFieldId"))
						xAxisField = ds.DataSourceParams["XAxisFieldId"];

					string yAxisField = string.Empty;
					if (ds.DataSourceParams.ContainsKey("YAxisFieldId"))
						yAxisField = ds.DataSourceParams["YAxisFieldId"];

					// The grouping decides how rows that share an x value or a date bucket are
					// reduced to one y: none, sum, average, amount or percent. The default, none,
					// plots each row as it is.
					string minYAxisGrouping = "none";
					if (ds.DataSourceParams.ContainsKey("YAxisGrouping"))
						minYAxisGrouping = ds.DataSourceParams["YAxisGrouping"];

					string xAxisDateAggregationUnit = "none";
					if (ds.DataSourceParams.ContainsKey("XAxisDateAggregationUnit"))
						xAxisDateAggregationUnit = ds.DataSourceParams["XAxisDateAggregationUnit"];

					// Date buckets are only used when rows are reduced, so a unit combined with
					// grouping none is reset. Example: unit month with grouping none yields one
					// point per row, not one per month.
					if (xAxisDateAggregationUnit != "none" && minYAxisGrouping == "none") xAxisDateAggregationUnit = "none";

					// "0" means there is no label column, and a stored "0" keeps that default. Any
					// other value names a third column to select and carry as each point's label.
					string xAxisLabelsField = "0";
					if (ds.DataSourceParams.ContainsKey("XAxisLabelsField") && ds.DataSourceParams["XAxisLabelsField"] != "0")
						xAxisLabelsField = ds.DataSourceParams["XAxisLabelsField"];

					// xAxisType chooses how x is parsed: number becomes double, datetime becomes
					// DateTime, and anything else is kept as text.
					string xAxisType = "";
					if (ds.DataSourceParams.ContainsKey("XAxisType"))
						xAxisType = ds.DataSourceParams["XAxisType"];

					// A null or empty clause leads to a SELECT with no WHERE part.
					string sqlWhere = null;
					if (ds.DataSourceParams.ContainsKey("SQLWhereClause"))
						sqlWhere = ds.DataSourceParams["SQLWhereClause"];

					// Any exception in the query, the parsing or the grouping is caught at the
					// end. The method then returns pointsList as it stands at that moment.
					try
					{

						using (SqlConnection sqlConn = new SqlConnection(ConnectionString))
						{

							string sqlq = null;
							string sql = null;
							// Holds one SqlParameter per query string key whose placeholder occurs
							// in the clause, named @qs0, @qs1 and so on, in the order the keys are
							// visited.
							List<SqlParameter> whereParams = new List<SqlParameter>();
							if (string.IsNullOrEmpty(sqlWhere))
							{
								// Column and table names go into square brackets straight from the
								// configuration. Only the values bound to WHERE placeholders
								// become parameters.
								sqlq = "SELECT [{0}], [{1}] FROM [{2}]";
								sql = string.Format(sqlq,
									ds.DataSourceParams["XAxisFieldId"],
									ds.DataSourceParams["YAxisFieldId"],
									ds.DataSourceParams["SQLTableName"]
								);
								if (xAxisLabelsField != "0")
								{
									// Format index 3 is the label column while 2 stays the table,
									// so the argument list is the no-label one with the label
									// column appended.
									sqlq = "SELECT [{0}], [{1}], [{3}] FROM [{2}]";
									sql = string.Format(sqlq,
										ds.DataSourceParams["XAxisFieldId"],
										ds.DataSourceParams["YAxisFieldId"],
										ds.DataSourceParams["SQLTableName"],
										xAxisLabelsField
									);
								}
							}
							else
							{

								// check whether we have query string parameters in the page url to replace [QueryString:parameterName]
								NameValueCollection qscoll = null;
								// IndexOf('?') > 0 needs a '?' after at least one character. A url
								// without it leaves qscoll null and the clause unchanged.
								if (!string.IsNullOrEmpty(pageUrl) && pageUrl.IndexOf('?') > 0)
								{
									qscoll = System.Web.HttpUtility.ParseQueryString(pageUrl.Substring(pageUrl.IndexOf('?') + 1));
								}

								if (qscoll != null && qscoll.Count > 0)
								{
									foreach (string key in qscoll.Keys)
									{
										// Only keys that appear as a placeholder in the clause get
										// a parameter; other query string values are ignored.
										if (sqlWhere.IndexOf("[QueryString:" + key + "]") >= 0)
										{
											// Example: if the keys id and then year both appear,
											// id gets @qs0 and year gets @qs1. Every occurrence of
											// one placeholder shares that key's parameter.
											string paramName = "@qs" + whereParams.Count;
											sqlWhere = BindQueryStringPlaceholder(sqlWhere, "[QueryString:" + key + "]", paramName);
											// A null value is bound as an empty string.
											whereParams.Add(new SqlParameter(paramName, qscoll[key] ?? string.Empty));
										}
									}

									// Placeholders whose keys are not in the url stay in the
									// clause as literal text. This line only logs them, and the
									// query still runs with that text. The check runs only when
									// the url had a query string.
									if (sqlWhere.Contains("[QueryString:")) TraceLogger.LogWebPartError("PriradorCharts. Possible error in SQL WHERE clause: " + sqlWhere);
								}




								// The rewritten clause goes after WHERE as it is, so once its
								// placeholders are parameter names it has to be valid T-SQL.
								sqlq = "SELECT [{0}], [{1}] FROM [{2}] WHERE {3}";
								sql = string.Format(sqlq,
									ds.DataSourceParams["XAxisFieldId"],
									ds.DataSourceParams["YAxisFieldId"],
									ds.DataSourceParams["SQLTableName"],
									sqlWhere
								);
								if (xAxisLabelsField != "0")
								{
									sqlq = "SELECT [{0}], [{1}], [{3}] FROM [{2}] WHERE {4}";
									sql = string.Format(sqlq,
										ds.DataSourceParams["XAxisFieldId"],
										ds.DataSourceParams["YAxisFieldId"],
										ds.DataSourceParams["SQLTableName"],
										xAxisLabelsField,
										sqlWhere
									);
								}
							}


							// Attaches the parameters collected above; a clause without
							// placeholders adds none.
							SqlCommand sqlCmd = new SqlCommand(sql, sqlConn);
							sqlCmd.Parameters.AddRange(whereParams.ToArray());
							SqlDataAdapter aConn = new SqlDataAdapter(sqlCmd);

							//retrieve our data into a dataset
							DataSet dataSet = new DataSet();
							// Fill opens and closes the connection itself when it is closed, so no
							// explicit Open is needed. The first table of the DataSet holds the
							// selected columns.
							aConn.Fill(dataSet);



							//fetch values
							List<object[]> sqlValuesLine = new List<object[]>();
							// Each row becomes an object array. Index 0 is x, typed by xAxisType.
							// Index 1 is y as a double. Index 2, present only when a label column
							// is set, is the label text, or empty for a null label.
							foreach (DataRow drow in dataSet.Tables[0].Rows)
							{
								// Rows with a null or DBNull x or y are skipped, so they count
								// toward no total, including the percent denominator.
								if (drow[xAxisField] != null && drow[yAxisField] != null && drow[xAxisField] != DBNull.Value && drow[yAxisField] != DBNull.Value)
								{
									if (xAxisLabelsField == "0")
									{
										if (xAxisType == "number")
										{
											// double.Parse and DateTime.Parse work on the value's
											// text in the current culture. A value that does not
											// parse throws, and the catch below ends the whole
											// load.
											sqlValuesLine.Add(new object[] { double.Parse(drow[xAxisField].ToString()), double.Parse(drow[yAxisField].ToString()) });
										}
										else if (xAxisType == "datetime")
										{
											sqlValuesLine.Add(new object[] { DateTime.Parse(drow[xAxisField].ToString()), double.Parse(drow[yAxisField].ToString()) });
										}
										else
										{
											sqlValuesLine.Add(new object[] { drow[xAxisField].ToString(), double.Parse(drow[yAxisField].ToString()) });
										}
									}
									else
									{
										// With a label column, the same x parsing applies and the
										// label is appended as a third element.
										if (xAxisType == "number")
										{
											sqlValuesLine.Add(new object[] { double.Parse(drow[xAxisField].ToString()), double.Parse(drow[yAxisField].ToString()), (drow[xAxisLabelsField] != null && drow[xAxisLabelsField] != DBNull.Value ? drow[xAxisLabelsField].ToString() : "") });
										}
										else if (xAxisType == "datetime")
										{
											sqlValuesLine.Add(new object[] { DateTime.Parse(drow[xAxisField].ToString()), double.Parse(drow[yAxisField].ToString()), (drow[xAxisLabelsField] != null && drow[xAxisLabelsField] != DBNull.Value ? drow[xAxisLabelsField].ToString() : "") });

										}
										else
										{
											sqlValuesLine.Add(new object[] { drow[xAxisField].ToString(), double.Parse(drow[yAxisField].ToString()), (drow[xAxisLabelsField] != null && drow[xAxisLabelsField] != DBNull.Value ? drow[xAxisLabelsField].ToString() : "") });
										}
									}
								}
							}


							//Labels on X axis
							IEnumerable<object> xValues = sqlValuesLine.Select(c1 => c1.ElementAt(0)).Distinct();


							// xValues is a lazy query over the distinct x values. Boxed values are
							// compared with Equals, so equal numbers, dates or strings merge. With
							// no usable rows, pointsList stays null.
							if (xValues != null && xValues.Count() > 0)
							{
								// From here on, the list is returned even if no point is added,
								// for example when the Pie filter removes every value.
								pointsList = new List<object[]>();

								// Date buckets apply only to a datetime x axis. A unit set on a
								// number or text axis falls through to exact-value grouping below.
								if (xAxisDateAggregationUnit != "none" && xAxisType == "datetime")
								{
									// Each format writes literal digits for the fields finer than
									// the unit, so a label reads as its bucket's start. Example:
									// with unit hour, a value at 14:32 goes to the bucket starting
									// at 14:00 of its day, and its label ends in 14:00.
									string format = "yyyy-01-01 00:00";

									List<DateTime> bucketStarts = null;

									// An unknown unit leaves bucketStarts null, and the chart then has
									// an empty, not null, point list.
									switch (xAxisDateAggregationUnit)
									{
										// Each row's x is truncated to the unit and duplicates are
										// dropped, giving one bucket start per period that has
										// rows. Periods without rows get no point.
										case "year": bucketStarts = sqlValuesLine.Select(c1 => new DateTime(((DateTime)c1.ElementAt(0)).Year, 1, 1, 0, 0, 0)).Distinct().ToList(); format = "yyyy-01-01 00:00"; break;
										case "month": bucketStarts = sqlValuesLine.Select(c1 => new DateTime(((DateTime)c1.ElementAt(0)).Year, ((DateTime)c1.ElementAt(0)).Month, 1, 0, 0, 0)).Distinct().ToList(); format = "yyyy-MM-01 00:00"; break;
										case "day": bucketStarts = sqlValuesLine.Select(c1 => new DateTime(((DateTime)c1.ElementAt(0)).Year, ((DateTime)c1.ElementAt(0)).Month, ((DateTime)c1.ElementAt(0)).Day, 0, 0, 0)).Distinct().ToList(); format = "yyyy-MM-dd 00:00"; break;
										case "hour": bucketStarts = sqlValuesLine.Select(c1 => new DateTime(((DateTime)c1.ElementAt(0)).Year, ((DateTime)c1.ElementAt(0)).Month, ((DateTime)c1.ElementAt(0)).Day, ((DateTime)c1.ElementAt(0)).Hour, 0, 0)).Distinct().ToList(); format = "yyyy-MM-dd HH:00"; break;
										case "minute": bucketStarts = sqlValuesLine.Select(c1 => new DateTime(((DateTime)c1.ElementAt(0)).Year, ((DateTime)c1.ElementAt(0)).Month, ((DateTime)c1.ElementAt(0)).Day, ((DateTime)c1.ElementAt(0)).Hour, ((DateTime)c1.ElementAt(0)).Minute, 0)).Distinct().ToList(); format = "yyyy-MM-dd HH:mm"; break;
									}


									// yDataValue is overwritten for each bucket. A grouping name
									// not listed below adds no points and leaves the list empty.
									double yDataValue = 0;
									if (bucketStarts != null && bucketStarts.Count > 0)
									{

										switch (minYAxisGrouping)
										{
											// sum adds the y values of all rows in the bucket.
											case "sum":

												for (int j = 0; j < bucketStarts.Count; j++)
												{
													// bucketStart is the bucket start for any unit; only the
													// fields up to the unit are compared when matching
													// rows.
													DateTime bucketStart = bucketStarts.ElementAt(j);
													switch (xAxisDateAggregationUnit)
													{
														case "year": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year).Select(c1 => (double)c1.ElementAt(1)).Sum(); break;
														case "month": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month).Select(c1 => (double)c1.ElementAt(1)).Sum(); break;
														case "day": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day).Select(c1 => (double)c1.ElementAt(1)).Sum(); break;
														case "hour": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour).Select(c1 => (double)c1.ElementAt(1)).Sum(); break;
														case "minute": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c1.ElementAt(0)).Minute == bucketStart.Minute).Select(c1 => (double)c1.ElementAt(1)).Sum(); break;
													}

													// For Pie charts, a bucket with zero or negative y
													// is left out; other chart types keep it.
													if (!(chartType == "Pie" && yDataValue <= 0)) pointsList.Add(new object[] { bucketStart.ToString(format), yDataValue });

												}
												break;

											// average divides the bucket's y total by its row
											// count. Each bucket came from at least one row, so
											// Average never gets an empty sequence.
											case "average":
												for (int j = 0; j < bucketStarts.Count; j++)
												{
													DateTime bucketStart = bucketStarts.ElementAt(j);
													switch (xAxisDateAggregationUnit)
													{
														case "year": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year).Select(c1 => (double)c1.ElementAt(1)).Average(); break;
														case "month": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month).Select(c1 => (double)c1.ElementAt(1)).Average(); break;
														case "day": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day).Select(c1 => (double)c1.ElementAt(1)).Average(); break;
														case "hour": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour).Select(c1 => (double)c1.ElementAt(1)).Average(); break;
														case "minute": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c1.ElementAt(0)).Minute == bucketStart.Minute).Select(c1 => (double)c1.ElementAt(1)).Average(); break;
													}

													if (!(chartType == "Pie" && yDataValue <= 0)) pointsList.Add(new object[] { bucketStart.ToString(format), yDataValue });

												}

												break;

											// amount counts the rows in the bucket and ignores
											// their y values. The count is at least 1, so the Pie
											// filter never drops a bucket here.
											case "amount":
												for (int j = 0; j < bucketStarts.Count; j++)
												{
													DateTime bucketStart = bucketStarts.ElementAt(j);
													switch (xAxisDateAggregationUnit)
													{
														case "year": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year).Select(c1 => (double)c1.ElementAt(1)).Count(); break;
														case "month": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month).Select(c1 => (double)c1.ElementAt(1)).Count(); break;
														case "day": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day).Select(c1 => (double)c1.ElementAt(1)).Count(); break;
														case "hour": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour).Select(c1 => (double)c1.ElementAt(1)).Count(); break;
														case "minute": yDataValue = sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c1.ElementAt(0)).Minute == bucketStart.Minute).Select(c1 => (double)c1.ElementAt(1)).Count(); break;
													}

													if (!(chartType == "Pie" && yDataValue <= 0)) pointsList.Add(new object[] { bucketStart.ToString(format), yDataValue });

												}

												break;

											// percent is the bucket's share of all usable rows by
											// row count. Example: 1 of 4 rows gives 1.0 / 4 * 100
											// = 25. The count is cast to double before dividing,
											// so the result is not truncated to 0.
											case "percent":
												for (int j = 0; j < bucketStarts.Count; j++)
												{
													DateTime bucketStart = bucketStarts.ElementAt(j);
													switch (xAxisDateAggregationUnit)
													{
														case "year": yDataValue = ((double)sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year).Select(c1 => (double)c1.ElementAt(1)).Count() / sqlValuesLine.Count() * 100); break;
														case "month": yDataValue = ((double)sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month).Select(c1 => (double)c1.ElementAt(1)).Count() / sqlValuesLine.Count() * 100); break;
														case "day": yDataValue = ((double)sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day).Select(c1 => (double)c1.ElementAt(1)).Count() / sqlValuesLine.Count() * 100); break;
														case "hour": yDataValue = ((double)sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour).Select(c1 => (double)c1.ElementAt(1)).Count() / sqlValuesLine.Count() * 100); break;
														case "minute": yDataValue = ((double)sqlValuesLine.Where(c1 => ((DateTime)c1.ElementAt(0)).Year == bucketStart.Year && ((DateTime)c1.ElementAt(0)).Month == bucketStart.Month && ((DateTime)c1.ElementAt(0)).Day == bucketStart.Day && ((DateTime)c1.ElementAt(0)).Hour == bucketStart.Hour && ((DateTime)c1.ElementAt(0)).Minute == bucketStart.Minute).Select(c1 => (double)c1.ElementAt(1)).Count() / sqlValuesLine.Count() * 100); break;
													}

													if (!(chartType == "Pie" && yDataValue <= 0)) pointsList.Add(new object[] { bucketStart.ToString(format), yDataValue });

												}

												break;
										}
									}


								}
								else
								{

									// Grouping on exact x values. Datetime x values are formatted
									// as text and any other non-number x is used as its string.
									double yDataValue = 0;

									// Exact-value grouping. Datetime x values are formatted as
									// text, and any other non-number x is used as its string.
									switch (minYAxisGrouping)
									{
										// none keeps every row as its own point, so a repeated x
										// value gives repeated points.
										case "none":
											foreach (object[] pair in sqlValuesLine)
											{
												if (!(chartType == "Pie" && (double)pair[1] <= 0))
												{
													// Number x values stay doubles. Datetime and text
													// values go through FormatXValue, so dates lose
													// their seconds and become strings.
													if (xAxisType == "number")
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { (double)pair[0], (double)pair[1] });
														}
														else
														{
															pointsList.Add(new object[] { (double)pair[0], (double)pair[1], (string)pair[2] });
														}
													}
													else
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { FormatXValue(pair[0]), (double)pair[1] });
														}
														else
														{
															pointsList.Add(new object[] { FormatXValue(pair[0]), (double)pair[1], (string)pair[2] });
														}
													}
												}
											}
											break;

										case "sum":
											// Each pass takes the j-th distinct x and gathers
											// every row whose x equals it.
											for (int j = 0; j < xValues.Count(); j++)
											{
												object curX1 = xValues.ElementAt(j);

												string xLabel = string.Empty;
												if (xAxisLabelsField != "0")
												{
													try
													{
														// The label comes from the first row with this x;
														// labels on later rows with the same x are not used.
														// Any exception here leaves the label empty.
														xLabel = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => c[2]).FirstOrDefault().ToString();
													}
													catch { }
												}


												// Adds the y values of all rows sharing this x.
												yDataValue = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => (double)c.ElementAt(1)).Sum();

												if (!(chartType == "Pie" && yDataValue <= 0))
												{
													if (xAxisType == "number")
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue, xLabel });
														}
													}
													else
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue, xLabel });
														}
													}
												}

											}

											break;


										case "average":
											// Averages y over the rows sharing this x. At least
											// one row always matches, because curX1 was taken from
											// those rows.
											for (int j = 0; j < xValues.Count(); j++)
											{
												object curX1 = xValues.ElementAt(j);

												string xLabel = string.Empty;
												if (xAxisLabelsField != "0")
												{
													try
													{
														xLabel = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => c[2]).FirstOrDefault().ToString();
													}
													catch { }
												}


												yDataValue = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => (double)c.ElementAt(1)).Average();

												if (!(chartType == "Pie" && yDataValue <= 0))
												{

													if (xAxisType == "number")
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue, xLabel });
														}
													}
													else
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue, xLabel });
														}
													}

												}

											}

											break;

										case "amount":
											for (int j = 0; j < xValues.Count(); j++)
											{
												object curX1 = xValues.ElementAt(j);

												string xLabel = string.Empty;
												if (xAxisLabelsField != "0")
												{
													try
													{
														xLabel = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => c[2]).FirstOrDefault().ToString();
													}
													catch { }
												}

												// Counts the rows with this x; their y values are
												// not used.
												yDataValue = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => (double)c.ElementAt(1)).Count();

												if (!(chartType == "Pie" && yDataValue <= 0))
												{
													if (xAxisType == "number")
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue, xLabel });
														}
													}
													else
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue, xLabel });
														}
													}
												}
											}

											break;


										case "percent":
											for (int j = 0; j < xValues.Count(); j++)
											{
												object curX1 = xValues.ElementAt(j);

												string xLabel = string.Empty;
												if (xAxisLabelsField != "0")
												{
													try
													{
														xLabel = sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => c[2]).FirstOrDefault().ToString();
													}
													catch { }
												}

												// Rows with this x divided by all usable rows, times
												// 100. Every row belongs to exactly one x, so the
												// values across all x add up to about 100.
												yDataValue = ((double)sqlValuesLine.Where(c => c[0].Equals(curX1)).Select(c => (double)c.ElementAt(1)).Count() / sqlValuesLine.Count() * 100);

												if (!(chartType == "Pie" && yDataValue <= 0))
												{
													if (xAxisType == "number")
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { (double)curX1, yDataValue, xLabel });
														}
													}
													else
													{
														if (xAxisLabelsField == "0")
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue });
														}
														else
														{
															pointsList.Add(new object[] { FormatXValue(curX1), yDataValue, xLabel });
														}
													}
												}
											}

											break;
									}
								}
							}



						}
					}
					catch (Exception ex)
					{
						// The full exception text is logged and nothing is rethrown, so the caller
						// sees only the returned value.
						TraceLogger.LogWebPartError(ex.ToString());
					}

				}
			}

			// Null unless the points stage was reached; otherwise the list, which may be empty.
			return pointsList;

		}

		private static string BindQueryStringPlaceholder(string clause, string placeholder, string paramName)
		{
			StringBuilder sb = new StringBuilder();
			bool inLiteral = false;
			int i = 0;
			while (i < clause.Length)
			{
				// The comparison is ordinal, so the match is case-sensitive and independent of
				// culture.
				if (string.CompareOrdinal(clause, i, placeholder, 0, placeholder.Length) == 0)
				{
					// Matched text is skipped as a whole, so quotes within it never change
					// inLiteral.
					sb.Append(inLiteral ? "' + " + paramName + " + '" : paramName);
					i += placeholder.Length;
				}
				else
				{
					// A doubled quote '' toggles the state twice, so an escaped quote inside a
					// literal leaves it inside.
					if (clause[i] == '\'') inLiteral = !inLiteral;
					sb.Append(clause[i]);
					i++;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// DateTime values get a fixed year-first pattern without seconds; any other value uses its
		/// own ToString.
		/// </summary>
		private static string FormatXValue(object x)
		{
			return x is DateTime ? ((DateTime)x).ToString("yyyy-MM-dd HH:mm") : x.ToString();
		}


	}


}
