/*
 * A fixed modal dialog that asks for the user name and password for the head unit at the given
 * address and hands them over through Access when the user connects.
 */
using System.Net;

namespace Id56Features.Desktop;

internal sealed record SshAccess(string UserName, string Password);

/// <summary>Asks for the SSH user and password of the NBT Evo head unit.</summary>
internal sealed class SshAccessDialog : Form
{
    /// <summary>
    /// Stays null unless the connect button was clicked, so the caller can treat null as cancelled.
    /// </summary>
    public SshAccess? Access { get; private set; }

    public SshAccessDialog(IPAddress headUnitAddress)
    {
        var user = new TextBox { AccessibleName = "Usuario", Dock = DockStyle.Fill };
        var password = new TextBox { AccessibleName = "Contraseña", Dock = DockStyle.Fill, UseSystemPasswordChar = true };
        var connect = new Button
        {
            Text = "Conectar", AutoSize = true, Enabled = false, DialogResult = DialogResult.OK,
            BackColor = Color.FromArgb(31, 83, 201), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
        };
        connect.FlatAppearance.BorderSize = 0;
        var cancel = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Runs after every edit of either box, so Conectar is enabled only while both the user
        // name and the password are non-empty.
        EventHandler fieldsChanged = (_, _) => connect.Enabled = user.Text.Length > 0 && password.Text.Length > 0;
        user.TextChanged += fieldsChanged;
        password.TextChanged += fieldsChanged;
        // The click records both texts before the button's DialogResult of OK closes the dialog;
        // Cancelar closes it with Access still null.
        connect.Click += (_, _) => Access = new SshAccess(user.Text, password.Text);

        Text = "Acceso SSH al NBT Evo";
        Font = new Font("Segoe UI", 11);
        ForeColor = Color.FromArgb(24, 37, 55);
        BackColor = Color.FromArgb(246, 248, 252);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(440, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = connect;
        CancelButton = cancel;

        // Two columns, with auto-sized labels on the left and the input boxes filling the rest.
        // Row 0 holds the intro, rows 1 and 2 the two fields, and row 3 the buttons; the intro and
        // the buttons span both columns.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var intro = new Label
        {
            Text = "Acceso SSH a la unidad NBT Evo en " + headUnitAddress + ".", AutoSize = true,
            ForeColor = Color.FromArgb(62, 78, 100), Margin = new Padding(0, 0, 0, 12)
        };
        layout.Controls.Add(intro, 0, 0);
        layout.SetColumnSpan(intro, 2);
        layout.Controls.Add(new Label { Text = "Usuario", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1);
        layout.Controls.Add(user, 1, 1);
        layout.Controls.Add(new Label { Text = "Contraseña", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2);
        layout.Controls.Add(password, 1, 2);
        var buttons = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
            Margin = new Padding(0, 12, 0, 0)
        };
        // With right-to-left flow, cancel, added first, sits at the far right and connect sits to
        // its left.
        buttons.Controls.AddRange([cancel, connect]);
        layout.Controls.Add(buttons, 0, 3);
        layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
    }
}
