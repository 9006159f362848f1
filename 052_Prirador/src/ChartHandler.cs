/*
 * Builds chart series for a kanban board from SharePoint list items in answer to a POST. For each
 * configured column value and each configured source list the user may open, it joins a
 * column-equality CAML condition with the posted filter and the chosen view's Where clause, runs
 * the query and records one ChartData entry per matching item, holding its user ids and numeric
 * field values. Those entries are then grouped by column name into SerieModel objects with
 * per-user item counts, per-field totals and per-user field totals, and each series gets the next
 * palette colour before the list is serialized as the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Prirador.KanbanTaskManager.Api;
using Prirador.KanbanTaskManager.Configuration.v3;
using Prirador.KanbanTaskManager.Entities;
using Prirador.KanbanTaskManager.Helpers;
using Prirador.KanbanTaskManager.Model;
using Prirador.KanbanTaskManager.Model.Charts;
using Prirador.KanbanTaskManager.Model.Dto;

class ChartHandler : ApiHandlerBase
{
	internal ChartHandler(HttpContext context) : base(context)
	{
	}

	/// <summary>
	/// Only POST reaches ProcessData; any other method passes through the switch without writing a
	/// response here.
	/// </summary>
	protected override void ProcessRequest()
	{
		_log.Append("Get url params; ");

		var data = RequestBody;
		_log.Append("Read JSON; ");

		_log.Append("switch HttpMethod");
		switch (Method)
		{
			case HttpMethod.Post:
				ProcessData(data);
				break;
		}
	}

	private void ProcessData(string data)
	{
		_log.Clear().Append($"params ={{ {string.Join("; ", RequestParameters.Keys.Cast<string>().Select(key => key + ": '" + GetParameter(key) + "'").ToArray())}}}); ");
		_log.Append("ProcessPost; ");
		string result = string.Empty;

		var command = GetParameter("c");
		// The command is compared case-insensitively; any other value returns the plain text "not
		// supported command".
		if (command.ToLower() == "getchartsdata")
		{
			var chartData = new List<ChartData>();
			var responseChartData = new List<SerieModel>();
			var filter = SerializeHelper.JSDeserialize<FilterData>(data);
			var colourGenerator = new ColorPalette();

			// Columns form the outer loop and lists the inner one, so every list is opened and
			// queried once per column, each query returning only that column's items.
			for (int n = 0; n < Config.ColumnDefinitions.Count; n++)
			{
				foreach (var list in Config.Source.Lists)
				{
					_log.Append($"; loop Lists");
					// Get fields for values
					var fields = new List<Tuple<string, bool>>();
					_log.Append($"; web.DoesUserHavePermissions");
					using (var web = Site.OpenWeb(list.URL))
					{
						if (web.DoesUserHavePermissions(SPBasePermissions.Open))
						{

							var timeZone = TimeZoneResolver.GetTimeZoneById(web.RegionalSettings.TimeZone.ID);
							// The offset of the web's regional time zone is taken at the current
							// moment and handed to MakeCAML for the filter's date handling.
							var offSetToUtc = timeZone.GetUtcOffset(DateTime.UtcNow);

							if (web.Lists.Cast<SPList>().Any(m => m.ID.ToString() == list.ListID))
							{
								var listDetail = web.Lists.GetList(new Guid(list.ListID), false);

								var camlColumnQuery = CAML.Eq(CAML.FieldValue(Config.ColumnFieldName, "Choice", Config.ColumnDefinitions[n].Value, ""));
								// Only visible number fields are summed; the flag records
								// ShowAsPercentage so stored fractions can be scaled, e.g. 0.25
								// becomes 25.
								fields.AddRange(listDetail.Fields.Cast<SPField>().Where(x => !x.Hidden && x is SPFieldNumber)
									.Select(x => Tuple.Create(x.InternalName, ((SPFieldNumber)x).ShowAsPercentage)));
								string filterCaml = string.Empty;
								string orderBy = string.Empty;
								string groupBy = string.Empty;
								// Lists the filter does not cover add no items at all.
								if (filter.Contains(listDetail))
								{
									_log.Append($"; get filter.filters");
									// Get data from CAML query
									filterCaml = filter.MakeCAML(web, offSetToUtc, listDetail, true);


									_log.Append($"; get filter.view");
									//Filter apply to UseView
									var useFilterViewList = filter.UseFilterView(listDetail.ID);
									SPView currentView = listDetail.DefaultView;
									if (Config.DefaultView != null)
									{
										var listName = listDetail.ID.ToString();
										if (Config.DefaultView.ContainsKey(listName))
											currentView = listDetail.Views.Cast<SPView>().FirstOrDefault(x => x.ID.ToString() == Config.DefaultView[listName]); //Get view
									}
									// A view picked in the filter wins; otherwise the per-list
									// configured view, else the list's default view. If a
									// configured id matches no view, the result is null and no
									// view clauses are merged.
									var viewSelected = useFilterViewList ? listDetail.Views.Cast<SPView>().FirstOrDefault(x => x.ID.ToString() == filter.views[listDetail.ID.ToString()]) : currentView;
									if (viewSelected != null)
									{
										// Get data from selected view
										var q = viewSelected.Query ?? "";
										// GroupBy is expected before OrderBy; the +10 is the
										// length of the closing tag, so the whole leading element
										// is cut off.
										if (q.IndexOf("</GroupBy>") > 0)
										{
											// this will remove leading GroupBy
											_log.Append($"; found GroupBy");
											groupBy = q.Substring(0, q.IndexOf("</GroupBy>") + 10);
											q = q.Substring(groupBy.Length);
										}
										if (q.IndexOf("</OrderBy>") > 0)
										{
											// this will remove leading OrderBy
											_log.Append($"; found OrderBy");
											orderBy = q.Substring(0, q.IndexOf("</OrderBy>") + 10);
											q = q.Substring(orderBy.Length);
										}
										// remove Where so it will be replaced with AND
										var w = q.Replace("<Where>", "").Replace("</Where>", "").Replace("\r\n", "");
										var w2 = string.IsNullOrWhiteSpace(w) ? "" : (useFilterViewList ? "And" : "And");
										// If the filter is empty the view's condition is used
										// alone, and the reverse; otherwise both are wrapped, e.g.
										// "<Eq>A</Eq>" and "<Geq>B</Geq>" become
										// "<And><Eq>A</Eq><Geq>B</Geq></And> ".
										filterCaml = string.IsNullOrWhiteSpace(filterCaml) ? w : string.IsNullOrWhiteSpace(w) ? filterCaml : $@"<{w2}>{filterCaml}{w}</{w2}> ";
									}
									_log.Append($"; Query={HttpUtility.HtmlEncode(filterCaml)}");
									_log.Append($"; OrderBy={HttpUtility.HtmlEncode(orderBy)}");
									_log.Append($"; get GetItems");
									// The column condition is always ANDed in front, so only items
									// in column n come back.
									filterCaml = string.IsNullOrWhiteSpace(filterCaml) ? camlColumnQuery : $"<And>{camlColumnQuery}{filterCaml}</And>";
									var query = new SPQuery
									{
										Query = $"<Where>{filterCaml}</Where>"
									};
									_log.Append($"; get GetItems finished; ");
									var liDetailItems = listDetail.GetItems(query).Cast<SPListItem>();



									foreach (var liDetailItem in liDetailItems)
									{
										var userFieldName = FieldHelper.GetInternalName(liDetailItem.Fields, Config.UserField);
										// With a user filter, an item is kept when at least one of
										// its assigned users has a matching id.
										if (filter.users?.Count > 0)
										{
											if (!ListItemExtensions.GetUserFieldUsers(liDetailItem, userFieldName).Any(m => filter.users.Any(u => u.id == m.ID)))
												continue;
										}

										var userIds = ListItemExtensions.GetUserFieldUsers(liDetailItem, userFieldName).Where(x => x != null).Select(x => x.ID);

										chartData.Add(new ChartData()
										{
											name = Config.ColumnDefinitions[n].Value,
											userId = userIds.Count() > 0 ? string.Join(";", userIds.ToArray()) : "0",
											fieldData = new List<ChartFieldData>()
										});
										foreach (var f in fields)
										{
											chartData.Last().fieldData.Add(new ChartFieldData()
											{
												field = f.Item1,
												fieldvalue = Convert.ToDouble(liDetailItem[f.Item1]) * (f.Item2 ? 100 : 1)
											});
										}
									}
									_log.Append($"; web processing finished; ");
								}
							}
						}
					}
				}
			}

			// Series appear in the order column names first occur in chartData.
			chartData.GroupBy(x => new { x.name }).ToList().ForEach(x =>
			{
				List<Tuple<string, int>> userCount = new List<Tuple<string, int>>();
				// User ids come from all entries, not only this group, so every series lists every
				// user, possibly with 0; e.g. "3;5" in column A and "5" in B gives B the counts
				// 3→0, 5→1.
				foreach (var u in chartData.SelectMany(c => c.userId.Split(new[] { ';' })).Distinct())
				{
					userCount.Add(Tuple.Create(u, x.Count(c => c.userId.Split(new[] { ';' }).Any(f => f == u))));
				}

				Dictionary<string, double> allFields = new Dictionary<string, double>();
				foreach (var a in x.SelectMany(c => c.fieldData).GroupBy(f => new { f.field }))
				{
					allFields.Add(a.Key.field, a.Sum(c => c.fieldvalue));
				}

				Dictionary<string, Dictionary<string, double>> usersFields = new Dictionary<string, Dictionary<string, double>>();
				foreach (var fieldData in x.SelectMany(c => c.fieldData).GroupBy(f => new { f.field }))
				{
					Dictionary<string, double> oneUserFields = new Dictionary<string, double>();
					foreach (var u in chartData.SelectMany(c => c.userId.Split(new[] { ';' })).Distinct())
					{
						// An item with two users adds its full value to both users' totals.
						oneUserFields.Add(u, x.Where(c => c.userId.Split(new[] { ';' }).Any(e => e == u)).SelectMany(n => n.fieldData.Where(f => f.field == fieldData.Key.field)).Sum(c => c.fieldvalue));
					}
					usersFields.Add(fieldData.Key.field, oneUserFields);
				}

				// count is the number of items in this column that passed the user filter.
				responseChartData.Add(new SerieModel()
				{
					color = colourGenerator.TakeNextColor(),
					count = x.Count(),
					groups = userCount,
					name = x.Key.name,
					groupsFields = usersFields,
					fields = allFields
				});

			});

			result = SerializeHelper.JSSerialize(responseChartData);
		}
		else
		{
			result = $"not supported command";
		}


		WriteResponse(result);
	}
}
