/*
 * Builds a data grid template column at runtime by assembling XAML markup in a StringBuilder and
 * parsing it with XamlReader. CreateTemplateColumn writes the opening column element, then chooses
 * a display template and, for writable columns, an editing template from whether the column is the
 * title field and from its Type string, then closes the element and loads it. Almost every binding
 * reads the row's Task.DataSource indexer with the column's InternalName as key; duration columns
 * read Task.Effort instead. GetChoices turns a field's schema XML into ComboBoxItem markup that is
 * spliced into the Choice editor.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Markup;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Prirador.SharePoint.ResourceUtilizationView
{
    /// <summary>
    /// Stateless helper: each call builds its markup from scratch, so nothing is shared between
    /// calls.
    /// </summary>
    static class GridColumnFactory
    {
        /// <summary>
        /// Returns a freshly loaded column for one task field; titleFieldName decides whether the
        /// column gets the tree-style title cell instead of a type-based cell.
        /// </summary>
        public static DataGridTemplateColumn CreateTemplateColumn(TaskColumnInfo column, string titleFieldName)
        {
            // Markup is built up in pieces here and must form one well-formed element by the time
            // it reaches XamlReader.Load at the end.
            var xaml = new StringBuilder();

            // Opens the root element and declares every namespace prefix that the later fragments
            // use (gantt, converters, ctrl, dg, local_controls). Those fragments carry no xmlns of
            // their own, so a prefix missing here makes the load fail. The header is left empty.
            xaml.Append(
				@"<dg:DataGridTemplateColumn 
					xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
					xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml""
					xmlns:gantt=""clr-namespace:Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;assembly=Prirador.SharePoint.ResourceUtilizationView"" 
					xmlns:converters=""clr-namespace:Prirador.SharePoint.ResourceUtilizationView.Controls.Converters;assembly=Prirador.SharePoint.ResourceUtilizationView""
					xmlns:ctrl=""clr-namespace:System.Windows.Controls;assembly=System.Windows.Controls""
					xmlns:dg=""clr-namespace:System.Windows.Controls;assembly=System.Windows.Controls.Data""
					xmlns:local_controls=""clr-namespace:Prirador.SharePoint.ResourceUtilizationView.Controls;assembly=Prirador.SharePoint.ResourceUtilizationView""
					Header="""" >"
			);

            // The title field always gets both a display and an editing template; unlike the other
            // columns, ReadOnlyField is not checked on this path.
            if (titleFieldName == column.InternalName)
            {
                // Appended with Append rather than AppendFormat because this markup contains its
                // own {Binding} and {StaticResource} braces, which a format string would try to
                // read as placeholders. Both templates put an indent border sized by IndentWidth
                // in column 0 and an expander in column 1 that is shown only for parents. The
                // display cell adds an attachment icon and a TitleViewControl, while the editing
                // cell swaps these for a TextBox bound two-way to the field itself.
                xaml.Append(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
									<ColumnDefinition Width=""*""></ColumnDefinition>
								</Grid.ColumnDefinitions>
								<Border Grid.Column=""0"" BorderThickness=""0"" Background=""Transparent"" Width=""{Binding IndentWidth}"" />
								<gantt:TaskExpander Grid.Column=""1"" Margin=""0, 0, 0, 4"" IsExpanded=""{Binding IsExpanded, Mode=TwoWay}"" Visibility=""{Binding IsParent, Converter={StaticResource boolToVisibilityConverter}}"" />
								<Image Grid.Column=""2"" Source=""/Images/attach.png"" Width=""8"" Height=""14"" Visibility=""{Binding Task.DataSource.Attachments, Converter={StaticResource attachToVisibilityConverter}}"" />
								<local_controls:TitleViewControl Grid.Column=""3"" VerticalAlignment=""Center"" Text=""{Binding Task.TaskName}"" OwnerTask=""{Binding Task.DataSource}"" />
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
								<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Grid.Column=""2"" MinWidth=""75"" Text=""{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}""></TextBox>
							</Grid>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>");
            }
            else
            {
                // Picks the display template by exact, case-sensitive match on column.Type. A type
                // with no branch here falls through to the plain TextBlock at the end.
                if (column.Type == "Date")
                {
                    // Each typed template keeps the binding out of the format string and passes it
                    // as argument {0}. That way the braces inside the binding are copied literally
                    // and are never parsed as format items. The backslashes escape braces inside
                    // the markup extension, so the Formatter converter receives the text {0:d} as
                    // its parameter.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\{0:d\}}");
                }
                else if (column.Type == "Hiperlink")
                {
                    // Content is bound to the value's Description and NavigateUri to its Url, so
                    // {0} and {1} must stay in that order. TargetName _blank asks for the link to
                    // open in a new window.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
						<DataTemplate>
							<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
								<HyperlinkButton Content=""{0}"" NavigateUri=""{1}"" VerticalAlignment=""Center"" Margin=""2,0,16,0"" TargetName=""_blank"">
								</HyperlinkButton>
							</Grid>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"].Description, Mode=OneWay}",
    @"{Binding Task.DataSource[" + column.InternalName + @"].Url, Mode=OneWay}");
                }
                else if (column.Type == "Note")
                {
                    // The cell shows the value through HtmlToTextConverter with parameter Short.
                    // Its tooltip shows the raw, unconverted value wrapped at 500 pixels wide.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
	@"{Binding Task.DataSource[" + column.InternalName + @"], Converter={StaticResource htmlToText}, ConverterParameter=Short, Mode=OneWay}",
    @"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay}");
                }
                else if (column.Type == "Html")
                {
                    // The cell text is identical to the Note case. The tooltip differs: the raw
                    // value goes to HtmlTextBlock through its Html property, which is given
                    // UseDomAsParser set to true, instead of being shown as plain text.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
	@"{Binding Task.DataSource[" + column.InternalName + @"], Converter={StaticResource htmlToText}, ConverterParameter=Short, Mode=OneWay}",
    @"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay}");
                }
                else if (column.Type == "Percent")
                {
                    // Inside the verbatim string, \\% reaches the markup as \\%, and the markup
                    // escape turns that into \%. The converter therefore gets {0:0\%}. Read as a
                    // .NET composite format, that turns 42 into "42%" with no multiplication by
                    // 100.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\{0:0\\%\}}");
                }
                else if (column.Type == "Currency")
                {
                    // The converter gets {0:C}, which in .NET formatting means the current
                    // culture's currency format.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\{0:C\}}");
                }
                else if (column.Type == "AverageRating")
                {
                    // The rating control is bound one-way to the raw field value; no converter is
                    // declared, so the resources block stays empty.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
						<DataTemplate>
							<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
								<Grid.Resources>
								</Grid.Resources>
								<local_controls:RaitingControl VerticalAlignment=""Center"" Value=""{0}"" />
							</Grid>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay}");
                }
                else if (column.Type == "[Task.Duration]")
                {
                    // This type ignores InternalName and binds Task.Effort.TotalDays instead. With
                    // {0:0.## days}, 1.5 shows as "1.5 days" and 2 as "2 days", because the
                    // letters after the number pattern are copied as literal text.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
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
	@"{Binding Task.Effort.TotalDays, Mode=OneWay, Converter={StaticResource formatter}, ConverterParameter=\{0:0.## days\}}");
                }
                else
                {
                    // The fallback has no Grid wrapper or converter and shows the value one-way
                    // exactly as the binding produces it.
                    xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellTemplate>
						<DataTemplate>
							<TextBlock Text=""{0}"" VerticalAlignment=""Center"" Margin=""2,0,0,0"">
							</TextBlock>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=OneWay}");
                }

                // Editing templates are added only for writable fields. Types without a branch
                // below, and the empty Users and Html branches, also end up with no editing
                // template.
                if (!column.ReadOnlyField)
                {
                    // Text and Number produce identical editors, a TextBox bound two-way to the
                    // field.
                    if (column.Type == "Text")
                    {
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "DateTime")
                    {
                        // Uses the project's DateTimePicker bound through SelectedDateTime,
                        // whereas plain Date fields use the toolkit DatePicker through
                        // SelectedDate.
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<local_controls:DateTimePicker  Margin=""0, -2, 0, -2"" SelectedDateTime=""{0}"" VerticalAlignment=""Center""/>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "Date")
                    {
                        // The ctrl prefix points at the System.Windows.Controls assembly declared
                        // in the root element.
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<ctrl:DatePicker Margin=""0, -2, 0, -2"" SelectedDate=""{0}"" VerticalAlignment=""Center""/>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "Percent")
                    {
                        // Edits the same raw value that the display template shows with a percent
                        // sign, through a PercentUpDown.
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<local_controls:PercentUpDown FontWeight=""Normal"" Value=""{0}"" VerticalAlignment=""Center"" />
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "Currency")
                    {
                        // The edited text goes through DoubleToTextConverter in both directions
                        // before it reaches the field.
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
								<Grid.Resources>
									<converters:DoubleToTextConverter x:Name=""doubleToText"" />
								</Grid.Resources>
								<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
							</Grid>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay, Converter={StaticResource doubleToText}}");
                    }
                    else if (column.Type == "Number")
                    {
                        // Same markup as the Text editor; no numeric conversion or validation is
                        // added here.
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
	@"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "User")
                    {
                        // Argument {0} is the selected value and {1} is the item list. Items come
                        // from the Users collection reached through the __RootVisual key of
                        // DataSource, SelectedValuePath is Name, and the stored field value passes
                        // through ResourceNameToIdConverter.
                        xaml.AppendFormat(
	@"<dg:DataGridTemplateColumn.CellEditingTemplate>
								<DataTemplate>
									<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
									<Grid.Resources>
										<converters:ResourceNameToIdConverter x:Name=""resourceNameToId"" />
									</Grid.Resources>
										<gantt:ComboBoxEx FontWeight=""Normal"" ItemsSource=""{1}"" SelectedValue=""{0}"" SelectedValuePath=""Name"" />
									</Grid>
								</DataTemplate>
							</dg:DataGridTemplateColumn.CellEditingTemplate>",
            @"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay, Converter={StaticResource resourceNameToId}}",
            @"{Binding Task.DataSource[__RootVisual].Users}");
                    }
                    else if (column.Type == "Users")
                    {
                    }
                    else if (column.Type == "Choice")
                    {
                        // Item {2}, the localized not-set text, is always listed first. The items
                        // built by GetChoices follow it through {1}. Because the choice markup
                        // comes in as a format argument, braces inside choice text are not treated
                        // as placeholders by AppendFormat.
                        xaml.AppendFormat(
							@"<dg:DataGridTemplateColumn.CellEditingTemplate>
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
            @"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay, Converter={StaticResource choiceToValue}}",
                            GetChoices(column.SchemaXml),
                            TextResources.NotSetValue);
                    }
                    else if (column.Type == "Hiperlink")
                    {
                        // The editor is a TextBox bound two-way to the whole field value, while
                        // the display template reads its Description and Url members.
                        xaml.AppendFormat(
							@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
            @"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "Note")
                    {
                        // NoteEditor's Text is bound two-way to the raw field value.
                        xaml.AppendFormat(
							@"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<local_controls:NoteEditor Margin=""0, -2, 0, -2"" VerticalAlignment=""Center"" Text=""{0}"" />	
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
            @"{Binding Task.DataSource[" + column.InternalName + @"], Mode=TwoWay}");
                    }
                    else if (column.Type == "Html")
                    {
                    }
                    else if (column.Type == "[Task.Duration]")
                    {
                        // Like the duration display, this binds Task.Effort rather than the
                        // DataSource indexer. The text is converted through DoubleToTextConverter.
                        xaml.AppendFormat(
							  @"<dg:DataGridTemplateColumn.CellEditingTemplate>
						<DataTemplate>
							<Grid Margin=""0,0,0,0"" VerticalAlignment=""Center"" >
								<Grid.Resources>
									<converters:DoubleToTextConverter x:Name=""doubleToText"" />
								</Grid.Resources>
								<TextBox Margin=""0, -2, 0, -2"" FontWeight=""Normal"" Text=""{0}"" VerticalAlignment=""Center""></TextBox>
							</Grid>
						</DataTemplate>
					</dg:DataGridTemplateColumn.CellEditingTemplate>",
            @"{Binding Task.Effort, Mode=TwoWay, Converter={StaticResource doubleToText}}");
                    }
                }
            }

            // The closing tag must come last, after whichever templates were appended, or the
            // markup is not well-formed.
            xaml.Append("</dg:DataGridTemplateColumn>");

            // The whole string is parsed at once and cast to the column type. Any malformed
            // fragment or unknown prefix surfaces here as an exception to the caller.
            var result = (DataGridTemplateColumn)System.Windows.Markup.XamlReader.Load(xaml.ToString());

            return result;
        }

        /// <summary>
        /// Turns a field schema into ComboBoxItem lines for the Choice editor. For
        /// &lt;Field&gt;&lt;CHOICES&gt;&lt;CHOICE&gt;High&lt;/CHOICE&gt;&lt;CHOICE&gt;Low&lt;/CHOICE&gt;&lt;/CHOICES&gt;&lt;/Field&gt;
        /// it returns two lines, with Content="High" and Content="Low".
        /// </summary>
        private static string GetChoices(string schemaXml)
        {
            // Any failure, such as a null or malformed schema, is swallowed, and the combo box
            // then lists only the not-set item.
            try
            {
                XDocument document = XDocument.Parse(schemaXml);

                StringBuilder choices = new StringBuilder();
                // The path is relative to the document, so it matches only when the root element
                // is named Field and the names match exactly in case.
                foreach (XElement choice in document.XPathSelectElements(@"Field/CHOICES/CHOICE"))
                {
                    // Building the element with XElement escapes characters such as & and quotes
                    // in the attribute value. The element has no namespace, so its text carries no
                    // xmlns and takes the presentation default namespace of the surrounding
                    // markup.
                    XElement item = new XElement("ComboBoxItem", new XAttribute("Content", choice.Value));
                    // One element per line in document order; no choices yields an empty string.
                    choices.AppendLine(item.ToString());
                }

                string s = choices.ToString();

                return s;
            }
            catch
            {
                // An empty string leaves the {1} slot blank, which still produces valid markup.
                return string.Empty;
            }
        }
    }
}
