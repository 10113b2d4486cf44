/*
 * The main window: pick a site, type the account, open a listings file, then post, refresh or
 * delete the selected rows. One publisher is kept per site and user name, so its session
 * carries over between clicks. The work runs on a pool thread; outcomes and captcha prompts
 * come back to the window's thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HouseClient;

namespace Ixtalor
{
    public class MainForm : Form
    {
        /// <summary>
        /// Keyed by site name and user name, so clicks with the same pair reuse one publisher and
        /// its login.
        /// </summary>
        readonly Dictionary<string, HousePostBase> publishers = new Dictionary<string, HousePostBase>();
        readonly ComboBox sites = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        readonly TextBox userName = new TextBox { Width = 110 };
        readonly TextBox password = new TextBox { Width = 110, UseSystemPasswordChar = true };
        readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        readonly List<Button> actions = new List<Button>();

        public MainForm()
        {
            Text = "房源发布";
            Width = 900;
            Height = 420;
            // Lists the name of every non-abstract HousePostBase subclass in that assembly,
            // sorted. Selecting index 0 needs at least one such subclass.
            sites.Items.AddRange(typeof(HousePostBase).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(HousePostBase)) && !t.IsAbstract)
                .Select(t => t.Name).OrderBy(n => n).ToArray());
            sites.SelectedIndex = 0;
            grid.Columns.Add("title", "标题");
            grid.Columns.Add("id", "编号");
            grid.Columns.Add("result", "结果");
            grid.Columns.Add("link", "链接");
            // Only the title is locked. An id can be typed in by hand so that refresh and delete
            // can act on a listing posted elsewhere.
            grid.Columns["title"].ReadOnly = true;

            var open = new Button { Text = "打开房源文件...", AutoSize = true };
            open.Click += (s, e) => OpenListings();
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34 };
            bar.Controls.AddRange(new Control[]
            {
                new Label { Text = "网站", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, sites,
                new Label { Text = "用户名", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, userName,
                new Label { Text = "密码", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, password, open
            });
            foreach (var pair in new[] { Tuple.Create("发布", HousePostAction.Post), Tuple.Create("刷新", HousePostAction.Refresh), Tuple.Create("删除", HousePostAction.Delete) })
            {
                var button = new Button { Text = pair.Item1, AutoSize = true };
                HousePostAction action = pair.Item2;
                button.Click += (s, e) => Work(action);
                actions.Add(button);
                bar.Controls.Add(button);
            }
            Controls.Add(grid);
            Controls.Add(bar);
        }

        void OpenListings()
        {
            using (var dialog = new OpenFileDialog { Filter = "房源文件 (*.xml)|*.xml", InitialDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example") })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                grid.Rows.Clear();
                foreach (HouseData house in Listings.Load(dialog.FileName))
                {
                    // The row's Tag holds its HouseData, which Work reads back.
                    grid.Rows[grid.Rows.Add(house.Title, "", "", "")].Tag = house;
                }
            }
        }

        HousePostBase Publisher()
        {
            string key = sites.Text + "/" + userName.Text;
            HousePostBase publisher;
            if (!publishers.TryGetValue(key, out publisher))
            {
                // Built from the type whose name matches the selected site, through a public
                // parameterless constructor, which each publisher therefore needs.
                publisher = (HousePostBase)Activator.CreateInstance(typeof(HousePostBase).Assembly.GetTypes().First(t => t.Name == sites.Text));
                // Captcha requests arrive from the pool thread. The non-modal prompt is opened on
                // the window's thread and owned by the window.
                publisher.UserInputImageCode = args => BeginInvoke(new Action(() => new CaptchaForm(args).Show(this)));
                publishers[key] = publisher;
            }
            // Credentials are refreshed on every call, so a changed password reaches a reused
            // publisher.
            publisher.CurrentSiteUser = new SiteUser { UserName = userName.Text, Password = password.Text };
            return publisher;
        }

        void Work(HousePostAction action)
        {
            // Sorted by row index because SelectedRows follows the order of selection. houses, ids
            // and the outcome counter below all rely on this order.
            List<DataGridViewRow> rows = grid.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).ToList();
            if (action != HousePostAction.Post)
            {
                // Refresh and delete need the site's id; selected rows without one are dropped.
                rows = rows.Where(r => !string.IsNullOrEmpty(r.Cells["id"].Value as string)).ToList();
            }
            if (rows.Count == 0)
            {
                MessageBox.Show(this, action == HousePostAction.Post ? "请先选择房源" : "请选择有编号的房源");
                return;
            }
            HousePostBase publisher = Publisher();
            var houses = rows.Select(r => (HouseData)r.Tag).ToList();
            // ids line up with houses position by position, matching how the publisher reads
            // refIds for each listing.
            var ids = rows.Select(r => r.Cells["id"].Value as string).ToList();
            int next = 0;
            // The handlers are replaced on each click because the publisher is reused. Outcomes
            // are matched to rows by the counter next. This works because the publisher reports
            // each listing once, in list order, and BeginInvoke runs the updates in the order they
            // were posted.
            publisher.ItemCompleted = (house, status) => BeginInvoke(new Action(() =>
            {
                DataGridViewRow row = rows[next++];
                row.Cells["result"].Value = status.Success ? "成功" : status.Message;
                if (status.Success && action == HousePostAction.Post)
                {
                    row.Cells["id"].Value = status.Id;
                    row.Cells["link"].Value = status.Url;
                }
            }));
            // The buttons stay disabled until Completed, so a second run cannot start on the same
            // publisher while its list, index and session are in use.
            publisher.Completed = () => BeginInvoke(new Action(() => actions.ForEach(b => b.Enabled = true)));
            actions.ForEach(b => b.Enabled = false);
            foreach (DataGridViewRow row in rows)
            {
                row.Cells["result"].Value = "处理中...";
                if (action == HousePostAction.Post)
                {
                    row.Cells["id"].Value = row.Cells["link"].Value = "";
                }
            }
            // Start runs on a pool thread, so logins, posts and every continuation happen off the
            // window's thread.
            ThreadPool.QueueUserWorkItem(_ => publisher.Start(action, houses, ids));
        }
    }
}
