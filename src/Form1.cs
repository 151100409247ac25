/*
 * Reads one worksheet of an Excel file through OLE DB and turns its rows into PostgreSQL DDL text.
 * The user picks a file path and types a sheet name. The run button calls ToDataTable, which opens
 * the workbook, finds the sheet whose name is the typed text plus "$" and selects seven named
 * header columns. btnRun_Click then walks the rows in order. It groups consecutive rows by table
 * name into CREATE TABLE statements, each followed by its COMMENT ON and CREATE INDEX lines, and
 * shows the result in the rich text box.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Windows.Forms;

namespace WindowsFormsApplication
{
    public class Form1 : Form
    {
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnAddress;
        /// <summary>
        /// Workbook path; its extension picks the OLE DB provider in ToDataTable.
        /// </summary>
        private System.Windows.Forms.TextBox txtAddress;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Sheet name without the trailing "$"; ToDataTable appends it before matching.
        /// </summary>
        private System.Windows.Forms.TextBox txtName;
        /// <summary>
        /// Receives the generated SQL, replaced on each run.
        /// </summary>
        private System.Windows.Forms.RichTextBox txtSql;
        private System.Windows.Forms.Button btnRun;

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
        }

        private void btnAddress_Click(object sender, EventArgs e)
        {
            //打开
            var ofd = new OpenFileDialog();
            ofd.Multiselect = true;           //可以一次选择多个文件
            ofd.Title = "请选择文件";
            ofd.Filter = "Excel文件|*.xls|所有文件|*.*";
            if (ofd.ShowDialog() == DialogResult.OK)
            {
                // Only FileName, the first selected file, is used even when several are picked.
                txtAddress.Text = ofd.FileName;
            }
        }

        /// <summary>
        /// Each row is one column of a table named in the first cell. Rows with the same name build
        /// one table, and a row with a blank first cell or another name closes it. If dt is null, the
        /// output box is cleared.
        /// </summary>
        private void btnRun_Click(object sender, EventArgs e)
        {
            // Cells are read by index 0 to 6 in the SELECT order of ToDataTable: table, field,
            // type, key mark, not-null mark, default, remark.
            var dt = this.ToDataTable(txtAddress.Text);
            var sbSql = new StringBuilder();
            // sbComment and sbIndex collect one table's trailing statements; they are appended
            // after its closing parenthesis and then replaced with new builders.
            var sbComment = new StringBuilder();
            var sbIndex = new StringBuilder();

            if (dt != null)
            {
                var tabname = ""; //表格名称
                var tabhead = ""; //表格名称
                var column = "";//列名
                var columnType = "";//列类型
                var columnPk = "";//主键
                var columnNull = "";//允许为空
                var columnDef = "";//默认值
                var columnPri = "";//主键定义的列
                var columnRem = "";//说明
                // True until the current table's first typeless row has been used as its table
                // comment.
                var blTh = true;

                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    var tabrow = dt.Rows[i][0].ToString().Trim();

                    // Blank rows before the first table, or after a table has been closed, are
                    // skipped.
                    if (tabname == "" && tabrow == "")
                    {
                        continue;
                    }
                    else if (tabrow == "" || (tabname != "" && tabrow != tabname))
                    {
                        //结尾处理
                        sbSql.Append(string.Format("  CONSTRAINT {0}_pkey PRIMARY KEY({1})\n", tabhead, columnPri));
                        // This branch only runs while a table is open, because a blank row with no
                        // open table was caught above. The constraint takes columnPri as the rows
                        // left it, which is empty if no row was marked PK.
                        sbSql.Append(")\n");
                        sbSql.Append("WITH(oids = false);\n\n");
                        // Comments and indexes are written after the CREATE TABLE because they
                        // refer to that table.
                        sbSql.Append(sbComment);
                        sbSql.Append("\n");
                        sbSql.Append(sbIndex);
                        sbSql.Append("\n");
                        sbComment = new StringBuilder();
                        sbIndex = new StringBuilder();
                        // Clearing both names lets the next named row open a new CREATE TABLE,
                        // even if it repeats the old name. The next table starts with no PK column.
                        tabhead = tabname = columnPri = "";
                        // A row with another name goes on to open its table.
                        if (tabrow == "") continue;
                    }

                    tabname = tabrow;
                    // tabhead differs from tabname only on the first row of a new group, so the
                    // CREATE TABLE header is written once per table.
                    if (tabname != tabhead)
                    {
                        tabhead = tabname;
                        blTh = true;
                        sbSql.Append("CREATE TABLE public." + tabname + " (\n");
                    }
                    
                    column = dt.Rows[i][1].ToString().Trim();
                    columnType = dt.Rows[i][2].ToString().Trim();
                    columnPk = dt.Rows[i][3].ToString().Trim();
                    columnNull = dt.Rows[i][4].ToString().Trim();
                    columnDef = dt.Rows[i][5].ToString().Trim();
                    columnRem = dt.Rows[i][6].ToString().Trim();

                    // A row with no field name is skipped but keeps the table open.
                    if (column == "") continue;

                    // The first typeless row of a table supplies the table comment from its
                    // field-name cell. Later typeless rows fall through and are written as
                    // columns.
                    if (columnType == "")
                    {
                        if (blTh)
                        {
                            blTh = false;
                            sbComment.Append(string.Format("COMMENT ON TABLE public.{0} IS '{1}'; \n", tabname, column.Replace("'", "''")));
                            continue;
                        }
                    }

                    //字段属性
                    if (columnPk.ToUpper() == "PK")
                    {
                        // If several rows are marked PK, the last one wins, and only that column
                        // goes into the constraint.
                        columnPri = column;
                    }
                    else if (columnPk.ToUpper() == "IX")
                    {
                        // Marks are compared case-insensitively. For table users and column name
                        // this gives CREATE INDEX users_name_idx ON public.users USING
                        // btree(name);
                        sbIndex.Append(string.Format("CREATE INDEX {0}_{1}_idx ON public.{0} USING btree({1});\n", tabname, column));
                    }
                    else if (columnPk.ToUpper() == "UX")
                    {
                        // No index name is given, so PostgreSQL chooses one.
                        sbIndex.Append(string.Format("create unique index on public.{0} using btree({1});\n", tabname,column));
                    }

                    // Each column line starts with a space and ends with ",\n" below, so the
                    // CONSTRAINT line that closes the table always follows a comma.
                    sbSql.Append(" " + column);

                    //类型处理
                    if (columnType.ToUpper() == "TIMESTAMP")
                        sbSql.Append(" " + columnType + "(0) WITHOUT TIME ZONE");
                    else
                        sbSql.Append(" " + columnType);


                    // Types are matched case-insensitively but written as typed. TEXT always gets
                    // a default, quoted with single quotes doubled, so it's becomes 'it''s'; an
                    // empty cell gives DEFAULT ''.
                    if (columnType.ToUpper() == "TEXT")
                    {
                        if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT '" + columnDef.Replace("'", "''") + "'");
                        }
                        else
                        {
                            sbSql.Append(" DEFAULT ''");
                        }
                    }
                    else if (columnType.ToUpper() == "INTEGER")
                    {
                        // INTEGER falls back to DEFAULT 0 only for NOT NULL columns; otherwise it
                        // gets no default.
                        if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT " + columnDef);
                        }
                        else if (columnNull != "")
                        {
                            sbSql.Append(" DEFAULT 0");
                        }
                    }
                    else if (columnType.ToUpper() == "FLOAT")
                    {
                        // FLOAT always gets a default, 0 when the cell is empty.
                        if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT " + columnDef);
                        }
                        else
                        {
                            sbSql.Append(" DEFAULT 0");
                        }
                    }
                    else if (columnType.ToUpper() == "TIMESTAMP")
                    {
                        // NOW in any case becomes now(); other defaults are written unquoted; an
                        // empty default on a NOT NULL column also gets now().
                        if (columnDef.ToUpper() == "NOW")
                        {
                            sbSql.Append(" DEFAULT now()");
                        }
                        else if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT " + columnDef);
                        }
                        else if (columnNull != "")
                        {
                            sbSql.Append(" DEFAULT now()");
                        }
                    }
                    else if (columnType.ToUpper() == "BOOLEAN")
                    {
                        if (columnDef != "")
                        {
                            // The two marks are mapped to FALSE and TRUE; any other value is
                            // written as it is.
                            if (columnDef == "假")
                            {
                                columnDef = "FALSE";
                            }
                            else if (columnDef == "真")
                            {
                                columnDef = "TRUE";
                            }
                            sbSql.Append(" DEFAULT " + columnDef);
                        }

                    }
                    else if (columnType.ToUpper() == "JSON")
                    {
                        if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT '" + columnDef.Replace("'", "''") + "'");
                        }
                    }
                    else if (columnType.ToUpper() == "SERIAL" || columnType.ToUpper() == "BIGSERIAL")
                    {
                        // Serial defaults are quoted like text.
                        if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT '" + columnDef.Replace("'", "''") + "'");
                        }
                    }
                    else
                    {
                        if (columnDef != "")
                        {
                            sbSql.Append(" DEFAULT " + columnDef);
                        }
                    }

                    // Any non-empty value in the fifth cell adds NOT NULL, whatever that value is.
                    if (columnNull != "")
                    {
                        sbSql.Append(" NOT NULL");
                    }
                    sbSql.Append(",\n");


                    // Only the remark is escaped; table and column names go in as they are. Every
                    // written column gets a comment, even when its remark is empty.
                    sbComment.Append(string.Format("COMMENT ON COLUMN public.{0}.{1} IS '{2}'; \n\n", tabname, column, columnRem.Replace("'", "''")));
                }

                // The loop closes a table only when a later row ends it, so the last table is
                // closed here. sbComment is non-empty once that table has produced any column or
                // table comment.
                if (sbComment.ToString() != "")
                {
                    //增加结尾
                    sbSql.Append(string.Format("  CONSTRAINT {0}_pkey PRIMARY KEY({1})\n", tabhead, columnPri));
                    sbSql.Append(")\n");
                    sbSql.Append("WITH(oids = false);\n\n");
                    sbSql.Append(sbComment);
                    sbSql.Append("\n");
                    sbSql.Append(sbIndex);
                    sbSql.Append("\n");
                }

            }

            // When dt is null, sbSql is still empty here.
            txtSql.Text = sbSql.ToString();
        }

        /// <summary>
        /// Returns the sheet named in txtName as a DataTable. It returns null when the path has no
        /// extension, when no sheet matches, or when any step throws, because the empty catch
        /// discards the exception.
        /// </summary>
        public DataTable ToDataTable(string filePath)
        {
            var connStr = "";
            var fileSuffix = System.IO.Path.GetExtension(filePath);
            if (string.IsNullOrEmpty(fileSuffix))
                return null;
            // .xls uses the Jet provider with Excel 8.0, and every other extension uses ACE with
            // Excel 12.0. HDR=YES makes the sheet's first row the header whose names the SELECT
            // below uses.
            if (fileSuffix == ".xls")
                connStr = "Provider=Microsoft.Jet.OLEDB.4.0;" +
               "Data Source=" + filePath + ";;Extended Properties=\"Excel 8.0;HDR=YES;IMEX=1\"";
            else
                connStr = "Provider=Microsoft.ACE.OLEDB.12.0;" +
               "Data Source=" + filePath + ";;Extended Properties=\"Excel 12.0;HDR=YES;IMEX=1\"";
            // {0} is the sheet's table name. If any of the seven header names is missing from the
            // first row, the query throws and null is returned.
            var sql_F = "Select 所属表,字段名称,字段类型,主键,允许空,默认值,字段说明 FROM[{0}]";
            OleDbConnection conn = null;
            OleDbDataAdapter da = null;
            DataTable dtexcel = null;
            try
            {
                conn = new OleDbConnection(connStr);
                conn.Open();
                string tableName = "";
                // The restriction keeps only schema entries of type TABLE, which include
                // worksheets and named ranges.
                DataTable schemaTable = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new Object[] { null, null, null, "TABLE" });

                da = new OleDbDataAdapter();
                for (int i = 0; i < schemaTable.Rows.Count; i++)
                {
                    tableName = (string)schemaTable.Rows[i]["TABLE_NAME"];
                    // Names with "$" anywhere but at the end, after quotes are stripped, are
                    // ranges inside a sheet, such as Sheet1$Print_Area, and are skipped.
                    if (tableName.Contains("$") && !tableName.Replace("'", "").EndsWith("$"))
                    {
                        continue;
                    }
                    // Exact, case-sensitive match: typing Sheet1 matches Sheet1$.
                    if (tableName == txtName.Text + "$")
                    {
                        da.SelectCommand = new OleDbCommand(string.Format(sql_F, tableName), conn);
                        DataSet ds = new DataSet();
                        da.Fill(ds, tableName);
                        // Copy gives a table that no longer belongs to the DataSet.
                        dtexcel = ds.Tables[0].Copy();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                //关闭连接
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    conn.Close();
                    if (da != null)
                        da.Dispose();
                    conn.Dispose();
                }
            }
            return dtexcel;
        }

        /// <summary>
        /// Disposes the designer components only on an explicit Dispose, not from a finalizer, then
        /// lets the base form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls, places all but btnRun inside the group box and wires the two click
        /// handlers. The constructor runs it before any handler can read the text boxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtSql = new System.Windows.Forms.RichTextBox();
            this.txtName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnAddress = new System.Windows.Forms.Button();
            this.txtAddress = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.btnRun = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtSql);
            this.groupBox1.Controls.Add(this.txtName);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.btnAddress);
            this.groupBox1.Controls.Add(this.txtAddress);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(426, 304);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "设置";
            // 
            // txtSql
            // 
            this.txtSql.Location = new System.Drawing.Point(78, 93);
            this.txtSql.Name = "txtSql";
            this.txtSql.Size = new System.Drawing.Size(327, 196);
            this.txtSql.TabIndex = 5;
            this.txtSql.Text = "";
            // 
            // txtName
            // 
            this.txtName.Location = new System.Drawing.Point(78, 56);
            this.txtName.Name = "txtName";
            this.txtName.Size = new System.Drawing.Size(113, 21);
            this.txtName.TabIndex = 4;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(7, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(65, 12);
            this.label2.TabIndex = 3;
            this.label2.Text = "表格名称：";
            // 
            // btnAddress
            // 
            this.btnAddress.Location = new System.Drawing.Point(365, 16);
            this.btnAddress.Name = "btnAddress";
            this.btnAddress.Size = new System.Drawing.Size(40, 23);
            this.btnAddress.TabIndex = 2;
            this.btnAddress.Text = "...";
            this.btnAddress.UseVisualStyleBackColor = true;
            this.btnAddress.Click += new System.EventHandler(this.btnAddress_Click);
            // 
            // txtAddress
            // 
            this.txtAddress.Location = new System.Drawing.Point(78, 18);
            this.txtAddress.Name = "txtAddress";
            this.txtAddress.Size = new System.Drawing.Size(281, 21);
            this.txtAddress.TabIndex = 1;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(7, 21);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "文件路径：";
            // 
            // btnRun
            // 
            this.btnRun.Location = new System.Drawing.Point(90, 332);
            this.btnRun.Name = "btnRun";
            this.btnRun.Size = new System.Drawing.Size(75, 23);
            this.btnRun.TabIndex = 1;
            this.btnRun.Text = "运行";
            this.btnRun.UseVisualStyleBackColor = true;
            this.btnRun.Click += new System.EventHandler(this.btnRun_Click);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(453, 365);
            this.Controls.Add(this.btnRun);
            this.Controls.Add(this.groupBox1);
            this.Name = "Form1";
            this.Text = "ExcelToPostgreSql-V1.0.3-李明";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
