/*
 * Runs a text SQL script against a database from a SharePoint workflow step and captures one
 * output value. Execute(ActivityExecutionContext) checks the license, stores the context in
 * ExecutionContext and runs the parameterless Execute with elevated privileges. That method
 * resolves a DbProviderFactory, opens a connection and hands it to ExecuteSQL. ExecuteSQL expands
 * SqlScript through ProcessStringField, cuts it into batches at GO lines and sends each batch to
 * ExecuteSqlStatement, which copies the @output_result output parameter into OutputResult. One
 * connection serves all batches and is disposed at the end, and ExecutionContext is cleared
 * whether or not the script succeeds.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Data.Common;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WorkflowActions;
using System.ComponentModel;
using System.Workflow.ComponentModel;
using Prirador.Sharepoint.Activities;
using System.Workflow.ComponentModel.Compiler;


namespace Prirador.Sharepoint.Activities
{
    public class ExecuteReadingSqlScript : BaseSharepointActivity
    {
        #region Public Static Dependency Properties

        #region __Context

        /// <summary>
        /// Each bindable setting is backed by a DependencyProperty registered against this type,
        /// and its CLR property only reads and writes that store, so workflow designers can bind
        /// values to it.
        /// </summary>
        public static readonly DependencyProperty __ContextProperty =
            DependencyProperty.Register("__Context", typeof(WorkflowContext),
            typeof(ExecuteReadingSqlScript));

        [ValidationOption(ValidationOption.Required)]
        [Browsable(true)]
        [Description("Current SharePoint Site")]
        [DesignerSerializationVisibility(
           DesignerSerializationVisibility.Visible)]
        public WorkflowContext __Context
        {
            get
            {
                return ((WorkflowContext)(base.GetValue(
                   ExecuteReadingSqlScript.__ContextProperty)));
            }
            set
            {
                base.SetValue(ExecuteReadingSqlScript.__ContextProperty, value);
            }
        }

        #endregion

        #region ListID


        public static readonly DependencyProperty __ListIdProperty =
            DependencyProperty.Register(
                "__ListId", typeof(string), typeof(ExecuteReadingSqlScript));

        [ValidationOption(ValidationOption.Required)]
        [Description("ID of the list we are working with")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string __ListId
        {
            get
            {
                return ((string)(base.GetValue(
                   ExecuteReadingSqlScript.__ListIdProperty)));
            }
            set
            {
                base.SetValue(
                    ExecuteReadingSqlScript.__ListIdProperty, value);
            }
        }

        #endregion

        #region TargetItemID

        public static readonly DependencyProperty __ListItemProperty =
            DependencyProperty.Register(
                "__ListItem", typeof(int), typeof(ExecuteReadingSqlScript));

        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("ID of the list item we are working with")]
        [ValidationOption(ValidationOption.Required)]
        public int __ListItem
        {
            get
            {
                return ((int)(base.GetValue(
                   ExecuteReadingSqlScript.__ListItemProperty)));
            }
            set
            {
                base.SetValue(
                    ExecuteReadingSqlScript.__ListItemProperty, value);
            }
        }

        #endregion

        #region ProviderName


        /// <summary>
        /// An empty value at run time falls back to System.Data.SqlClient in the private Execute.
        /// </summary>
        public static readonly DependencyProperty ProviderNameProperty =
            DependencyProperty.Register(
                "ProviderName", typeof(string), typeof(ExecuteReadingSqlScript));

        [ValidationOption(ValidationOption.Required)]
        [Description("Provider Name")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ProviderName
        {
            get
            {
                return ((string)(base.GetValue(
                   ExecuteReadingSqlScript.ProviderNameProperty)));
            }
            set
            {
                base.SetValue(ExecuteReadingSqlScript.
                    ProviderNameProperty, value);
            }
        }

        #endregion

        #region ConnectionString

        /// <summary>
        /// Assigned unchanged to the connection; unlike SqlScript it is not passed through
        /// ProcessStringField.
        /// </summary>
        public static readonly DependencyProperty ConnectionStringProperty =
            DependencyProperty.Register(
                "ConnectionString", typeof(string), typeof(ExecuteReadingSqlScript));


        [ValidationOption(ValidationOption.Required)]
        [Description("Connection String")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string ConnectionString
        {
            get
            {
                return ((string)(base.GetValue(
                   ExecuteReadingSqlScript.ConnectionStringProperty)));
            }
            set
            {
                base.SetValue(ExecuteReadingSqlScript.
                    ConnectionStringProperty, value);
            }
        }

        #endregion

        #region SqlScript

        /// <summary>
        /// Expanded by ProcessStringField before use, then split into batches at lines whose first
        /// word is GO.
        /// </summary>
        public static readonly DependencyProperty SqlScriptProperty =
           DependencyProperty.Register(
               "SqlScript", typeof(string), typeof(ExecuteReadingSqlScript));


        [ValidationOption(ValidationOption.Required)]
        [Description("Sql Script")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string SqlScript
        {
            get
            {
                return ((string)(base.GetValue(
                   ExecuteReadingSqlScript.SqlScriptProperty)));
            }
            set
            {
                base.SetValue(ExecuteReadingSqlScript.
                    SqlScriptProperty, value);
            }
        }

        #endregion

        #region OutputResult

        public static readonly DependencyProperty OutputResultProperty =
            DependencyProperty.Register(
                "OutputResult", typeof(string), typeof(ExecuteReadingSqlScript));


        [ValidationOption(ValidationOption.Required)]
        [Description("The output result")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string OutputResult
        {
            get
            {
                return ((string)(base.GetValue(
                   ExecuteReadingSqlScript.OutputResultProperty)));
            }
            set
            {
                base.SetValue(ExecuteReadingSqlScript.
                    OutputResultProperty, value);
            }
        }

        #endregion

        #endregion


        #region Designer generated code

        
        [System.Diagnostics.DebuggerNonUserCode()]
        private void InitializeComponent()
        {
            this.Name = "ExecuteReadingSqlScript";
        }

        #endregion

        #region Public Methods

        public ExecuteReadingSqlScript()
        {
            this.InitializeComponent();
        }

        protected override ActivityExecutionStatus
            Execute(ActivityExecutionContext executionContext)
        {
            // A failed license check closes the activity at once without touching the database.
            VLicense l = new VLicense();
            if (!l.CheckLicense(this, executionContext, true))
                return ActivityExecutionStatus.Closed;
           
            try
            {

                // The elevated delegate takes no arguments, so the context travels through this
                // property; the finally block clears it so it does not outlive this call.
                this.ExecutionContext = executionContext;
                SPSecurity.RunWithElevatedPrivileges(Execute);

            }
            catch (Exception ex)
            {
                // The exception is traced, written to the workflow log and rethrown so the
                // workflow still sees the failure.
                Trace.WriteLine(ex.ToString());
                this.LogException(ex);
                throw;
            }
            finally
            {
                ExecutionContext = null;
            }

            return base.Execute(executionContext);
        }

        #endregion

        #region Private Methods

        private void Execute()
        {
            string connectionString = this.ConnectionString;
            string providerName = this.ProviderName;

            // Example: a ProviderName of "" resolves to the System.Data.SqlClient factory; a name
            // not registered with DbProviderFactories makes GetFactory throw before any connection
            // exists.
            if (string.IsNullOrEmpty(providerName))
                providerName = "System.Data.SqlClient";

            this.LogComment(string.Format("Resolving provider '{0}'", providerName));
            DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);

            IDbConnection connection = null;
            try
            {
                this.LogComment("Opening connection");

                // The connection is created inside the try, so the finally disposes it even if
                // setting the connection string or Open throws.
                connection = factory.CreateConnection();

                connection.ConnectionString = connectionString;
                connection.Open();

                this.LogComment("Executing SQL Script");
                this.ExecuteSQL(connection);
                this.LogComment("SQL Script has been executed");
            }
            finally
            {
                if (connection != null)
                    connection.Dispose();
            }
        }

        private void ExecuteSQL(IDbConnection connection)
        {
            // ProcessStringField runs before splitting, so a GO line produced by the expansion
            // also ends a batch.
            string script = base.ProcessStringField(SqlScript);
            // Every carriage return becomes Environment.NewLine; with a Windows \r\n ending this
            // gives an extra line break, and the blank lines that result are dropped by the
            // empty-line check below.
            script = script.Replace("\r", Environment.NewLine);
            using (StringReader reader = new StringReader(script))
            {
                // again turns false once ReadLine returns null; the loop then makes one more pass
                // to flush a final batch that has no trailing GO.
                bool again = true;

                StringBuilder sb = new StringBuilder();

                do
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        again = false;
                    else
                    {
                        string trimmedLine = line.Trim();
                        // continue in a do-while jumps to the while test, and again is still true
                        // here, so reading resumes with the next line.
                        if (trimmedLine == string.Empty)
                            continue;
                        // Split() with no arguments breaks on whitespace, so the first word
                        // decides: "GO", "go" and "GO 5" all end a batch with any count ignored,
                        // while "GOTO x" or "SELECT 1 -- GO" stay in the SQL. Other lines are kept
                        // untrimmed and get a \r\n terminator.
                        if (!string.Equals(trimmedLine.Split()[0], "GO", StringComparison.InvariantCultureIgnoreCase))
                        {
                            sb.Append(line);
                            sb.Append("\r\n");
                            continue;
                        }
                    }

                    // Reached on a GO line or at end of input; consecutive GO lines or a trailing
                    // GO leave the buffer empty and run nothing. Example: "SELECT 1\nGO\nSELECT 2"
                    // runs "SELECT 1\r\n" at the GO and "SELECT 2\r\n" at end of input.
                    if (sb.Length > 0)
                    {
                        string commandText = sb.ToString();
                        try
                        {
                            this.ExecuteSqlStatement(connection, commandText);
                        }
                        catch (Exception)
                        {
                            // The failing batch text is logged before the rethrow; batches that
                            // already ran are not undone, as no transaction is opened here.
                            LogErrorMessage(string.Format("Failed command: '{0}'", commandText));
                            throw;
                        }
                        sb = new StringBuilder();
                    }
                } while (again);
            }
        }

        private void ExecuteSqlStatement(IDbConnection connection, string commandText)
        {

            // Every batch gets an @output_result output parameter whether or not its text refers
            // to it; a batch containing SET @output_result = 42 makes OutputResult "42".
            IDbCommand storedProc = connection.CreateCommand();
            storedProc.Connection = connection;
            storedProc.CommandType = CommandType.Text;
            storedProc.CommandText = commandText;

            IDataParameter paramReturnValue = storedProc.CreateParameter();
            paramReturnValue.ParameterName = "@output_result";
            paramReturnValue.DbType = DbType.Object;
            paramReturnValue.Direction = ParameterDirection.Output;
            storedProc.Parameters.Add(paramReturnValue);

            storedProc.ExecuteNonQuery();

            // Null or DBNull leaves OutputResult untouched; any other value is stored through
            // ToString.
            object result = paramReturnValue.Value;
            if (result == null || result == DBNull.Value)
                return;
            this.OutputResult = result.ToString();
        }

        #endregion

    }
}
