/*
 * Builds tooltip content for a Gantt task interval as a Grid of text rows. Convert uses a detailed
 * single-task layout when the interval holds exactly one task, and otherwise a summary with one
 * row per task. Both layouts build their label/value rows through CreateTooltipRow and place each
 * one in the next grid row by advancing a running row counter. Converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt;
using Prirador.SharePoint.ResourceUtilizationView.Controls.Gantt.Data;

namespace Prirador.SharePoint.ResourceUtilizationView.Controls.Converters
{

	public class TaskIntervalToTooltipContentConverter : IValueConverter
	{
		#region IValueConverter Members


		public object Convert( object value , Type targetType , object parameter , System.Globalization.CultureInfo culture )
		{
			Gantt.TaskInterval interval = value as Gantt.TaskInterval ;
			// Exactly one task gets the detailed view; zero or several tasks go to the summary,
			// whose title then shows the count.
			if( interval.Tasks.Count == 1 )
				return CreateTaskToolTipContent( interval.Tasks[0] ) ;
			return CreateIntervalToolTipContent( interval ) ;
		}

		private object CreateTaskToolTipContent( Task appointment )
		{
			// Starts empty so that a null TaskName shows as a blank value in its row.
			string subject = string.Empty ;
			if( null != appointment.TaskName )
				subject = appointment.TaskName ;

			// The six rows match the six children added below: title, name, start, finish,
			// duration and progress.
			Grid grid = new Grid() ;
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			grid.ColumnDefinitions.Add( new ColumnDefinition() ) ;
			int currentRow = 0 ;

			TextBlock tbTaskTitle = new TextBlock() ;
			tbTaskTitle.FontWeight = FontWeights.Bold ;
			tbTaskTitle.HorizontalAlignment = HorizontalAlignment.Center ;
			grid.Children.Add( tbTaskTitle ) ;
			Grid.SetRow( tbTaskTitle , currentRow++ ) ;

			StackPanel taskNamePanel = CreateTooltipRow( string.Format( "{0}: " , TextResources.TaskString ) , 50 , subject ) ;
			grid.Children.Add( taskNamePanel ) ;
			Grid.SetRow( taskNamePanel , currentRow++ ) ;
			// The title repeats the localized task label, looked up by its resource key rather
			// than through the typed property.
			tbTaskTitle.Text = TextResources.ResourceManager.GetString( "TaskString" ) ;

			StackPanel startPanel = CreateTooltipRow( string.Format( "{0}: " , TextResources.StartString ) , 50 , appointment.StartTime.ToString() ) ;
			grid.Children.Add( startPanel ) ;
			Grid.SetRow( startPanel , currentRow++ ) ;

			StackPanel finishPanel = CreateTooltipRow( string.Format( "{0}: " , TextResources.FinishString ) , 50 , appointment.EndTime.ToString() ) ;
			grid.Children.Add( finishPanel ) ;
			Grid.SetRow( finishPanel , currentRow++ ) ;

			// The duration is formatted without rounding.
			StackPanel durationPanel = CreateTooltipRow( string.Format( "{0}: " , TextResources.DurationString ) , 50 , Utils.DurationFormatter.FormatDuration( appointment.Duration , RoundToOptions.None ) ) ;
			grid.Children.Add( durationPanel ) ;
			Grid.SetRow( durationPanel , currentRow++ ) ;

			StackPanel progressPanel = CreateTooltipRow( string.Format( "{0}: " , TextResources.ProgressString ) , 50 , string.Concat( appointment.ProgressPercent.ToString() , "%" ) ) ;
			grid.Children.Add( progressPanel ) ;
			Grid.SetRow( progressPanel , currentRow++ ) ;

			return grid ;
		}

		/// <summary>
		/// Returns a horizontal pair of text blocks: a bold label at least minWidth wide, followed
		/// by the value with a 2-unit left gap. It is internal, so other classes in the assembly
		/// can call it too.
		/// </summary>
		internal static StackPanel CreateTooltipRow( string leftText , double minWidth , string rightText )
		{
			StackPanel result = new StackPanel() ;

			result.Orientation = Orientation.Horizontal ;
			TextBlock boldText = new TextBlock() ;
			boldText.FontWeight = FontWeights.Bold ;
			boldText.Text = leftText ;
			boldText.MinWidth = minWidth ;
			result.Children.Add( boldText ) ;

			TextBlock text = new TextBlock() ;
			text.Margin = new Thickness( 2 , 0 , 0 , 0 ) ;
			text.Text = rightText ;
			result.Children.Add( text ) ;


			return result ;
		}


		private static object CreateIntervalToolTipContent( Gantt.TaskInterval interval )
		{
			Grid grid = new Grid() ;
			// One row for the count title plus one row for each task.
			grid.RowDefinitions.Add( new RowDefinition() ) ;
			foreach( Task appointment in interval.Tasks )
			{
				grid.RowDefinitions.Add( new RowDefinition() ) ;
			}

			grid.ColumnDefinitions.Add( new ColumnDefinition() ) ;
			int currentRow = 0 ;

			TextBlock tbTaskTitle = new TextBlock() ;
			tbTaskTitle.FontWeight = FontWeights.Bold ;
			tbTaskTitle.HorizontalAlignment = HorizontalAlignment.Center ;
			tbTaskTitle.Text = string.Format( "{0} {1}" , interval.Tasks.Count , TextResources.AppointmentsString ) ;
			grid.Children.Add( tbTaskTitle ) ;
			Grid.SetRow( tbTaskTitle , currentRow++ ) ;

			foreach( Task appointment in interval.Tasks )
			{
				// Assumes each task's DataSource is a TaskInfo, and the cast throws otherwise;
				// that object's own data source, when present, adds its name in brackets.
				AdditionalDataSource ds = ( ( TaskInfo )appointment.DataSource ).DataSource ;

				// The label is the start and end in short date form; the value is the task name
				// plus, for example, " [Team A]" when the data source exists.
				StackPanel panel = CreateTooltipRow( string.Format( "{0:d} - {1:d}" , appointment.StartTime , appointment.EndTime ) , 50 , appointment.TaskName + ( null == ds ? string.Empty : string.Format( " [{0}]" , ds.Name ) ) ) ;
				grid.Children.Add( panel ) ;
				Grid.SetRow( panel , currentRow++ ) ;
			}

			return grid ;
		}


		public object ConvertBack( object value , Type targetType , object parameter , System.Globalization.CultureInfo culture )
		{
			throw new NotSupportedException() ;
		}

		#endregion
	}
}
