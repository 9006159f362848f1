/*
 * Builds DataGrid template columns at runtime by assembling XAML markup as text and parsing it
 * with XamlReader. CreateColumn opens a DataGridTemplateColumn element, then appends a display
 * template. It adds an editing template only for writable fields whose Type string has an editor
 * branch. Last it closes the element and parses the result. Almost every cell binding goes through
 * Task.DataSource indexed by the column's InternalName, except the title, duration and WBS
 * layouts, which bind to Task members. ChoisesItems turns a field's schema XML into ComboBoxItem
 * markup that is spliced into the Choice editor.
 */
using System.Text;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Prirador.SharePoint.GanttView
{
	/// <summary>
	/// Holds no state, so each CreateColumn call builds and parses its markup independently.
	/// </summary>
	static class TaskColumnFactory
	{
        /// <summary>
        /// Requires a non-null column, since InternalName and Type are read without checks.
        /// InternalName is inserted verbatim into binding paths and XML attributes, so it must be
        /// valid inside both. Returns whatever XamlReader produced, cast with "as".
        /// </summary>
        public static DataGridTemplateColumn CreateColumn(TaskColumnInfo column, string titleFieldName)
        {
            StringBuilder sb = new StringBuilder();
            // The prefixes declared here (dg, gantt, converters, ctrl, local_controls) are the
            // only way later fragments resolve their element types, so any fragment using a new
            // prefix needs its mapping added here. The opening tag is left unclosed until the
            // final Append. The Header attribute is set to an empty string in this markup.
            sb.Append(@"<dg:DataGridTemplateColumn 
					xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
					xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
					xmlns:gantt=""clr-namespace:Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;assembly=Prirador.SharePoint.ResourceUtilizationView"" 
					xmlns:converters=""clr-namespace:Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;assembly=Prirador.SharePoint.ResourceUtilizationView""
					xmlns:ctrl=""clr-namespace:System.Windows.Controls;assembly=System.Windows.Controls""
					xmlns:dg=""clr-namespace:System.Windows.Controls;assembly=System.Windows.Controls.Data""
					xmlns:local_controls=""clr-namespace:Prirador.SharePoint.ResourceUtilizationView.Controls;assembly=Prirador.SharePoint.ResourceUtilizationView""
					Header="""" >");

            // Assigned only once, from the parsed markup at the end.
            DataGridTemplateColumn c;

            // The title field gets a fixed tree-style layout with both display and editing
            // templates. This branch ignores column.Type and column.ReadOnlyField entirely.
            if (titleFieldName == column.InternalName)
            {
                // Plain Append is used because this markup contains literal binding braces that
                // AppendFormat would treat as placeholders. The display grid holds an indent
                // border whose width comes from IndentWidth and an expander shown only for
                // parents. Next come a flag image from the __ColorSchema entry, an attachment icon
                // and the outline number. The last item is the title control in the star-width
                // column. ShowOutlineNumber is bound OneTime, so changing that setting does not
                // update cells already created. Each template declares its own converters because
                // resources in one DataTemplate are not visible from the other.
                sb.Append(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""2,0,2,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:BoolToVisibilityConverter x:Name=""boolToVisibilityConverter"" />
													<converters:AttachmentsToVisibilityConverter x:Name=""attachToVisibilityConverter"" />
												</Grid.Resources>
												<Grid.ColumnDefinitions>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""*""></ColumnDefinition>
												</Grid.ColumnDefinitions>
												<Border Grid.Column=""0"" BorderThickness=""0"" Background=""Transparent"" Width=""{Binding IndentWidth}"" />
												<gantt:TaskExpander Grid.Column=""1"" Margin=""0, 0, 0, 4"" IsExpanded=""{Binding IsExpanded, Mode=TwoWay}"" Visibility=""{Binding IsParent, Converter={StaticResource boolToVisibilityConverter}}"" />
												<Image Grid.Column=""2"" Source=""{Binding Task.DataSource[__ColorSchema].FlagUrl}"" Height=""12"" Stretch=""UniformToFill"" Margin=""0, 0, 2, 0""  />
												<Image Grid.Column=""3"" Source=""/Images/attach.png"" Width=""8"" Height=""14"" Visibility=""{Binding Task.DataSource.Attachments, Converter={StaticResource attachToVisibilityConverter}}"" />
												<TextBlock Grid.Column=""4"" Text=""{Binding Task.OutlineNumber}"" Visibility=""{Binding Task.Model.DataSourceConfig.ShowOutlineNumber, Mode=OneTime, Converter={StaticResource boolToVisibilityConverter}}"" VerticalAlignment=""Center"" Margin=""2,0,2,0"" />
												<local_controls:TitleViewControl Grid.Column=""5"" VerticalAlignment=""Center"" Text=""{Binding Task.TaskName}"" OwnerTask=""{Binding Task.DataSource}"" />
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>
									<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<Grid Margin=""2,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:BoolToVisibilityConverter x:Name=""boolToVisibilityConverter"" />
												</Grid.Resources>
												<Grid.ColumnDefinitions>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""Auto""></ColumnDefinition>
													<ColumnDefinition Width=""*""></ColumnDefinition>
												</Grid.ColumnDefinitions>
												<Border Grid.Column=""0"" BorderThickness=""0"" Background=""Transparent"" Width=""{Binding IndentWidth}"" />
												<gantt:TaskExpander Grid.Column=""1"" Margin=""0, 0, 0, 4"" IsExpanded=""{Binding IsExpanded, Mode=TwoWay}"" Visibility=""{Binding IsParent, Converter={StaticResource boolToVisibilityConverter}}"" UseTransitions=""False"" />
												<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Grid.Column=""2"" MinWidth=""75"" Text=""{Binding Task.TaskName, Mode=TwoWay}""></TextBox>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>");
            }
            else
            {
                // Picks the display template by Type. "DLookup:Date" shares the date display here,
                // but the editor branches below match only "Date", so that type gets no editing
                // template.
                if (column.Type == "Date" || column.Type == "DLookup:Date")
                {
                    // With AppendFormat, {0} is replaced by the binding argument, so the template
                    // text itself must hold no other single braces. The backslashes become \{0:d\}
                    // in the markup, which the markup-extension parser unescapes to the parameter
                    // {0:d}. For InternalName "DueDate" the result is {Binding
                    // Task.DataSource[DueDate], Mode=OneWay, Converter={StaticResource formatter},
                    // ConverterParameter=\{0:d\}}.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:Formatter x:Name=""formatter""/>
												</Grid.Resources>
												<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
												</TextBlock>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\\{0:d\\}}");
                }
                else if (column.Type == "Hiperlink")
                {
                    // Placeholder {0} takes the value's Description and {1} its Url. TargetName
                    // _blank asks for navigation in a new window.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<HyperlinkButton Content=""{0}"" NavigateUri=""{1}"" VerticalAlignment=""Center"" Margin=""2,0,16,0"" TargetName=""_blank"">
												</HyperlinkButton>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                              "{Binding Task.DataSource[" + column.InternalName + "].Description, Mode=OneWay}",
                              "{Binding Task.DataSource[" + column.InternalName + "].Url, Mode=OneWay}");
                }
                else if (column.Type == "Note")
                {
                    // The cell shows the htmlToText converter's output with parameter Short. The
                    // tooltip shows the raw field value, wrapped at 500 pixels.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:HtmlToTextConverter x:Name=""htmlToText""/>
												</Grid.Resources>
												<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
													<ToolTipService.ToolTip>
														<TextBlock MaxWidth=""500"" TextWrapping=""Wrap"" Text=""{1}""  />
													</ToolTipService.ToolTip>
												</TextBlock>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                                    "{Binding Task.DataSource[" + column.InternalName + "], Converter={StaticResource htmlToText}, ConverterParameter=Short, Mode=OneWay}",
                                    "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay}");
                }
                else if (column.Type == "Html")
                {
                    // Same shortened cell text as Note, but the tooltip renders the raw value
                    // through HtmlTextBlock rather than as plain text.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:HtmlToTextConverter x:Name=""htmlToText""/>
												</Grid.Resources>
												<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
													<ToolTipService.ToolTip>
														<local_controls:HtmlTextBlock UseDomAsParser=""true"" Html=""{1}""  />
													</ToolTipService.ToolTip>
												</TextBlock>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                                    "{Binding Task.DataSource[" + column.InternalName + "], Converter={StaticResource htmlToText}, ConverterParameter=Short, Mode=OneWay}",
                                    "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay}");
                }
                else if (column.Type == "Percent")
                {
                    // The C# escaping yields \{0:0\\%\} in markup, and the parser turns that into
                    // {0:0\%}. As a .NET numeric format, \% is a literal percent sign rather than
                    // a multiply-by-100 specifier, so 45 reads "45%" instead of "4500%".
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:Formatter x:Name=""formatter""/>
												</Grid.Resources>
												<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
												</TextBlock>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\\{0:0\\\\%\\}}");
                }
                else if (column.Type == "Currency")
                {
                    // Parameter {0:C} is the standard currency format, so symbol and separators
                    // follow the current culture.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:Formatter x:Name=""formatter""/>
												</Grid.Resources>
												<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
												</TextBlock>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\\{0:C\\}}");
                }
                else if (column.Type == "AverageRating")
                {
                    // Passes the raw field value straight to the rating control, with no
                    // converter.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
												</Grid.Resources>
												<local_controls:RaitingControl VerticalAlignment=""Center"" Value=""{0}"" />
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay}");
                }
                else if (column.Type == "[Task.Duration]")
                {
                    // Binds to Task.Effort.TotalDays, not to a DataSource entry. The "0.##" part
                    // keeps up to two decimals and "days" is copied literally, so 2.5 reads "2.5
                    // days" and 3 reads "3 days".
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:Formatter x:Name=""formatter""/>
												</Grid.Resources>
												<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
												</TextBlock>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.Effort.TotalDays, Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\\{0:0.## days\\}}");
                }
                else if (column.Type == "[Task.WBS]")
                {
                    // The WBS column shows Task.OutlineNumber directly in a TextBlock, with no
                    // wrapping Grid or converter.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
											</TextBlock>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.OutlineNumber, Mode=OneWay}");

                }
                else
                {
                    // Any other Type, including "DateTime", "Text" and "Number", is displayed as
                    // the raw value's text with no formatting.
                    sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellTemplate>
										<DataTemplate>
											<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
											</TextBlock>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellTemplate>",
                        "{Binding Task.DataSource[" + column.InternalName + "], Mode=OneWay}");
                }

                // Editing templates are added only for writable fields. Types with no branch
                // below, or with an empty one ("Users", "Html", "AverageRating", "[Task.WBS]",
                // "DLookup:Date" and unknown types), get no CellEditingTemplate.
                if (!column.ReadOnlyField)
                {
                    // A two-way TextBox writes the typed text straight back into the DataSource
                    // entry.
                    if (column.Type == "Text")
                    {
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                            "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "DateTime")
                    {
                        // DateTime uses the custom DateTimePicker bound two-way through
                        // SelectedDateTime.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<local_controls:DateTimePicker  Margin=""0, -2, 0, -2"" SelectedDateTime=""{0}"" VerticalAlignment=""Center""/>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                            "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "Date")
                    {
                        // The ctrl prefix maps to the System.Windows.Controls assembly, where this
                        // DatePicker is resolved.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<ctrl:DatePicker Margin=""0, -2, 0, -2"" SelectedDate=""{0}"" VerticalAlignment=""Center""/>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                            "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "Percent")
                    {
                        // Percent edits through PercentUpDown, so the editor works on the numeric
                        // value, not on the "45%" display text.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<local_controls:PercentUpDown FontWeight=""Normal"" Value=""{0}"" VerticalAlignment=""Center"" />
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                      "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "Currency")
                    {
                        // Currency edits pass through DoubleToTextConverter in both directions,
                        // because the display format {0:C} is not used when editing.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:DoubleToTextConverter x:Name=""doubleToText"" />
												</Grid.Resources>
												<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                      "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay, Converter={StaticResource doubleToText}}");
                    }
                    else if (column.Type == "Number")
                    {
                        // Number uses a bare TextBox with no converter, leaving text-to-value
                        // conversion to the binding.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                                            "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "User")
                    {
                        // Argument order matters: the first argument fills SelectedValue ({0}) and
                        // the second fills ItemsSource ({1}). Items come from the Users collection
                        // of the __RootVisual entry and are matched by their Name property through
                        // resourceNameToId.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
												<DataTemplate>
													<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
													<Grid.Resources>
														<converters:ResourceNameToIdConverter x:Name=""resourceNameToId"" />
													</Grid.Resources>
														<gantt:ComboBoxEx FontWeight=""Normal"" ItemsSource=""{1}"" SelectedValue=""{0}"" SelectedValuePath=""Name"" />
													</Grid>
												</DataTemplate>
											</dg:DataGridTemplateColumn.CellEditingTemplate>",
                            "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay, Converter={StaticResource resourceNameToId}}",
                            "{Binding Task.DataSource[__RootVisual].Users}");
                    }
                    else if (column.Type == "Users") { }
                    else if (column.Type == "Choice")
                    {
                        // {2} becomes a leading "not set" item from TextResources.NotSetValue, and
                        // {1} splices in the generated ComboBoxItem lines. Those lines carry no
                        // namespace, so they take the presentation namespace declared on the root
                        // element. Selection matches on item Content through choiceToValue.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
												<DataTemplate>
													<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
													<Grid.Resources>
														<converters:ChoiceToValueConverter x:Name=""choiceToValue"" />
													</Grid.Resources>

															<gantt:ComboBoxEx FontWeight=""Normal"" SelectedValue=""{0}"" SelectedValuePath=""Content"" >
																<gantt:ComboBoxEx.Items>
																	<ComboBoxItem Content=""{2}"" />
																	{1}
																</gantt:ComboBoxEx.Items>
															</gantt:ComboBoxEx>
													</Grid>
												</DataTemplate>
											</dg:DataGridTemplateColumn.CellEditingTemplate>",
                            "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay, Converter={StaticResource choiceToValue}}",
                            ChoisesItems(column.SchemaXml),
                            TextResources.NotSetValue);
                    }
                    else if (column.Type == "Hiperlink")
                    {
                        // The editor binds two-way to the whole field value, while the display
                        // template reads its Description and Url members.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                                    "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "Note")
                    {
                        // Notes are edited with the custom NoteEditor bound two-way on Text.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<local_controls:NoteEditor Margin=""0, -2, 0, -2"" VerticalAlignment=""Center"" Text=""{0}"" />	
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                                    "{Binding Task.DataSource[" + column.InternalName + "], Mode=TwoWay}");
                    }
                    else if (column.Type == "Html")
                    {

                    }
                    else if (column.Type == "[Task.Duration]")
                    {
                        // The editor binds to Task.Effort itself, converted through doubleToText,
                        // while the display shows Effort.TotalDays.
                        sb.AppendFormat(@"<dg:DataGridTemplateColumn.CellEditingTemplate>
										<DataTemplate>
											<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
												<Grid.Resources>
													<converters:DoubleToTextConverter x:Name=""doubleToText"" />
												</Grid.Resources>
												<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
											</Grid>
										</DataTemplate>
									</dg:DataGridTemplateColumn.CellEditingTemplate>",
                      "{Binding Task.Effort, Mode=TwoWay, Converter={StaticResource doubleToText}}");
                    }
                }
            }

            // Closes the root element opened by the first Append, completing the markup document.
            sb.Append(@"</dg:DataGridTemplateColumn>");

            // Parsing happens on every call. Markup that fails to parse makes XamlReader.Load
            // throw. A root that parses but is not a DataGridTemplateColumn makes the "as" cast
            // return null.
            c = XamlReader.Load(sb.ToString()) as DataGridTemplateColumn;
            return c;
        }

        /// <summary>
        /// The path Field/CHOICES/CHOICE is evaluated from the document node, so it matches only
        /// when the root element is Field. For
        /// &lt;Field&gt;&lt;CHOICES&gt;&lt;CHOICE&gt;High&lt;/CHOICE&gt;&lt;CHOICE&gt;Low&lt;/CHOICE&gt;&lt;/CHOICES&gt;&lt;/Field&gt;
        /// it returns two lines, &lt;ComboBoxItem Content="High" /&gt; and &lt;ComboBoxItem
        /// Content="Low" /&gt;, in document order. Any exception, such as null or malformed XML, is
        /// swallowed and yields an empty string, leaving the editor with only the not-set item.
        /// </summary>
        private
        static string ChoisesItems(string schemaXml)
        {
            try
            {
                XDocument doc;
                StringBuilder items;
                XElement item;
                doc = XDocument.Parse(schemaXml);
                items = new StringBuilder();
                foreach (XElement choice in doc.XPathSelectElements("Field/CHOICES/CHOICE"))
                {
                    // choice.Value joins all descendant text of the CHOICE. Building an XElement
                    // writes the text XML-escaped, so quotes or ampersands do not break the
                    // surrounding attribute.
                    item = new XElement("ComboBoxItem", new XAttribute("Content", choice.Value));
                    items.AppendLine(item.ToString());
                }

                return items.ToString();
            }
            catch
            {
            }
            // Reached only when parsing or selection threw, since the success path returns inside
            // the try.
            return string.Empty;
        }
		}
}
