/*
 * xUnit tests that drive Form1 the way a user would: they fill its text boxes, click its buttons
 * and read the script box. InLoop lets a test act inside a blocking message loop, such as a modal
 * file dialog or Application.Run, by arming a timer before the loop is entered. Run seeds the
 * output box with a marker and returns whatever the run button leaves there. Workbook paths are
 * resolved against the test's working directory.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WindowsFormsApplication.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Searches all nested controls by name and takes the first match, so a missing name throws
        /// IndexOutOfRangeException and a wrong type throws InvalidCastException.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        // Calls start, which runs a message loop (a modal dialog or Application.Run), and act inside it.
        private static void InLoop(System.Action start, System.Action act)
        {
            // A Windows Forms timer ticks only while a message loop pumps, so act runs about 100
            // ms after start has entered its loop.
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Stopped first so that act runs once, even if act itself opens another loop.
                    timer.Stop();
                    act();
                };
                timer.Start();
                // Blocks until act or the user ends the loop; only then is the timer disposed.
                start();
            }
        }

        private static string Run(string path, string sheet)
        {
            using (var form = new Form1())
            {
                form.Show();
                Find<TextBox>(form, "txtAddress").Text = path;
                Find<TextBox>(form, "txtName").Text = sheet;
                // The marker lets a test tell an output box that was cleared from one the click
                // left untouched.
                Find<RichTextBox>(form, "txtSql").Text = "old";
                Find<Button>(form, "btnRun").PerformClick();
                return Find<RichTextBox>(form, "txtSql").Text;
            }
        }

        [Fact]
        public void ProgramOpensForm1Window()
        {
            var title = "";
            // Main takes no parameters, so it is invoked with no arguments; its Application.Run
            // returns once act closes the form.
            InLoop(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null), () =>
            {
                var form = Application.OpenForms.OfType<Form1>().First();
                title = form.Text;
                form.Close();
            });
            Assert.Contains("V1.0.3", title);
        }

        [Fact]
        public void BrowsePutsChosenFileIntoPathBox()
        {
            var path = Path.GetFullPath("tables.xls");
            using (var form = new Form1())
            {
                form.Show();
                InLoop(Find<Button>(form, "btnAddress").PerformClick, () =>
                {
                    // The first modal open form is taken as the file dialog; the path goes into
                    // its editable combo box and its accept button confirms the choice.
                    var dialog = Application.OpenForms.Cast<Form>().First(f => f.Modal);
                    dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                Assert.Equal(path, Find<TextBox>(form, "txtAddress").Text);
            }
        }

        [Theory]
        [InlineData("tables.xls")]
        [InlineData("tables.xlsx")]
        public void RunShowsScriptOfSheet(string file)
        {
            // The .xls and .xlsx workbooks must produce the same script. In it, the apostrophe in
            // a comment is doubled, and every column comment is followed by a blank line. Because
            // logs declares no key column, its PRIMARY KEY list is left empty.
            Assert.Equal(
                "CREATE TABLE public.users (\n" +
                " id serial NOT NULL,\n" +
                " email text DEFAULT '',\n" +
                " name text DEFAULT 'guest',\n" +
                "  CONSTRAINT users_pkey PRIMARY KEY(id)\n" +
                ")\n" +
                "WITH(oids = false);\n\n" +
                "COMMENT ON TABLE public.users IS '用户表'; \n" +
                "COMMENT ON COLUMN public.users.id IS '编号'; \n\n" +
                "COMMENT ON COLUMN public.users.email IS 'user''s mail'; \n\n" +
                "COMMENT ON COLUMN public.users.name IS '姓名'; \n\n" +
                "\n" +
                "create unique index on public.users using btree(email);\n" +
                "CREATE INDEX users_name_idx ON public.users USING btree(name);\n" +
                "\n" +
                "CREATE TABLE public.orders (\n" +
                " id integer DEFAULT 0 NOT NULL,\n" +
                " price float DEFAULT 0,\n" +
                " created timestamp(0) WITHOUT TIME ZONE DEFAULT now(),\n" +
                " updated timestamp(0) WITHOUT TIME ZONE,\n" +
                " paid boolean DEFAULT TRUE,\n" +
                " sent boolean DEFAULT FALSE,\n" +
                " data json DEFAULT '{}',\n" +
                "  CONSTRAINT orders_pkey PRIMARY KEY(id)\n" +
                ")\n" +
                "WITH(oids = false);\n\n" +
                "COMMENT ON TABLE public.orders IS '订单表'; \n" +
                "COMMENT ON COLUMN public.orders.id IS '编号'; \n\n" +
                "COMMENT ON COLUMN public.orders.price IS '价格'; \n\n" +
                "COMMENT ON COLUMN public.orders.created IS '创建时间'; \n\n" +
                "COMMENT ON COLUMN public.orders.updated IS '更新时间'; \n\n" +
                "COMMENT ON COLUMN public.orders.paid IS '已付'; \n\n" +
                "COMMENT ON COLUMN public.orders.sent IS '已发'; \n\n" +
                "COMMENT ON COLUMN public.orders.data IS '数据'; \n\n" +
                "\n" +
                "\n" +
                "CREATE TABLE public.logs (\n" +
                " msg text DEFAULT '',\n" +
                "  CONSTRAINT logs_pkey PRIMARY KEY()\n" +
                ")\n" +
                "WITH(oids = false);\n\n" +
                "COMMENT ON TABLE public.logs IS '日志表'; \n" +
                "COMMENT ON COLUMN public.logs.msg IS '内容'; \n\n" +
                "\n" +
                "\n",
                Run(Path.GetFullPath(file), "tables"));
        }

        [Theory]
        [InlineData("tables", "tables")]
        [InlineData("tables.xls", "nosheet")]
        [InlineData("missing.xls", "tables")]
        public void RunWithMistakeClearsOutput(string file, string sheet)
        {
            // The three cases are a path without an extension, a sheet the workbook lacks, and a
            // file named missing.xls. In each one the marker must be replaced by an empty box.
            Assert.Equal("", Run(Path.GetFullPath(file), sheet));
        }
    }
}
