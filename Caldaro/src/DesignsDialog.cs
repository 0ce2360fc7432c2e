using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Caldaro.Core.Control;

namespace Caldaro
{
    /// <summary>
    /// The designs the platform offers this installation, fetched through the service when the
    /// dialog opens and again on Refresh.
    /// </summary>
    internal sealed class DesignsDialog : Form
    {
        private readonly Func<CancellationToken, Task<ServiceControlResponse>> load;
        private readonly CancellationToken token;
        private readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true,
            AccessibleName = "Available designs" };
        private readonly Label state = new Label { Dock = DockStyle.Top, Height = 28, AccessibleName = "Design list state" };
        private readonly Button refresh = new Button { Text = "Refresh", AutoSize = true };
        private bool loading;

        internal DesignsDialog(Func<CancellationToken, Task<ServiceControlResponse>> load, CancellationToken token, Font font)
        {
            this.load = load ?? throw new ArgumentNullException(nameof(load));
            this.token = token;
            Text = "Caldaro — Available designs";
            Font = font;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = BrandTheme.Background;
            Padding = new Padding(16);
            ClientSize = new Size(760, 420);
            foreach (var column in new[] { "Design", "Version", "Algorithm", "Formats", "Description" })
                list.Columns.Add(column, column == "Description" ? 300 : column == "Design" ? 170 : 90);
            var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true };
            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            actions.Controls.Add(close);
            // The panel flows right to left, so Close, added first, sits at the right edge with
            // Refresh to its left.
            actions.Controls.Add(refresh);
            Controls.Add(list);
            Controls.Add(state);
            Controls.Add(actions);
            CancelButton = close;
            refresh.Click += async (sender, args) => await LoadAsync();
            Shown += async (sender, args) => await LoadAsync();
            DisplayScaling.Configure(this, new Size(600, 320));
        }

        private async Task LoadAsync()
        {
            // A Refresh click while a load is pending is ignored rather than queued, so two
            // replies can never race to fill the list.
            if (loading) return;
            loading = true;
            refresh.Enabled = false;
            state.Text = "Loading available designs…";
            state.ForeColor = BrandTheme.SecondaryText;
            string failure = null;
            try
            {
                ServiceControlResponse response = await load(token);
                // The dialog may have been closed while the service replied. In that case no
                // control is updated.
                if (IsDisposed) return;
                if (!response.Success) failure = response.ErrorMessage ?? "The service could not provide the design list.";
                else ShowDesigns(response.Designs?.Designs ?? new Core.Network.PlatformDesign[0]);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is TimeoutException || exception is IOException
                || exception is UnauthorizedAccessException || exception is InvalidOperationException)
            {
                failure = exception is TimeoutException ? exception.Message : "The local service could not provide the design list. Try Refresh when it is available.";
            }
            finally
            {
                // The flag is cleared on every exit, including the cancelled return, so Refresh
                // works again. The button is touched only while the dialog still exists.
                loading = false;
                if (!IsDisposed) refresh.Enabled = true;
            }
            // The failure text is set after the finally block, so the button is already enabled
            // again. The rows from the previous successful load stay in the list; only the state
            // line changes.
            if (failure != null && !IsDisposed)
            {
                state.Text = failure;
                state.ForeColor = BrandTheme.Attention;
            }
        }

        private void ShowDesigns(Core.Network.PlatformDesign[] designs)
        {
            list.BeginUpdate();
            list.Items.Clear();
            // Rows are rebuilt in name order, ignoring case under the current culture. BeginUpdate
            // makes the list repaint once for the whole set.
            foreach (var design in designs.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                // The Version cell joins contract and version with a space. Missing output formats
                // give an empty cell.
                list.Items.Add(new ListViewItem(new[] { design.Name, design.Contract + " " + design.Version, design.AlgorithmVersion,
                    string.Join(", ", design.OutputFormats ?? new string[0]), design.Description }));
            }
            list.EndUpdate();
            state.Text = designs.Length == 0 ? "No designs are available to this installation." : designs.Length + " designs are available.";
            state.ForeColor = BrandTheme.Text;
        }
    }
}
