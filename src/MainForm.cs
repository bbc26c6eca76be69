/*
 * Runs one window that finds vehicle gateways over a wired ENET link, lets the user pick one,
 * checks an authorization code with the server and then runs an SSH check on the head unit. Every
 * long task goes through RunAsync, which keeps a single CancellationTokenSource in _operation.
 * While that field is set, UpdateControls locks the inputs and enables Cancel, and RunAsync turns
 * each known exception type into a status message. On first show, StartAsync checks for a client
 * update, which may launch an installer and close the form, and then falls through to a search.
 * ValidateAndRunAsync repeats discovery before and after the SSH dialog, so the check targets the
 * vehicle that is still connected.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Id56Features.Desktop.Updates;

namespace Id56Features.Desktop;

internal sealed class MainForm : Form
{
    private readonly FeatureServer _api;
    private readonly DesktopUpdater _updater;
    private readonly ComboBox _adapter;
    private readonly Button _search, _cancel, _validate;
    private readonly Label _codeLabel;
    private readonly TextBox _code;
    private readonly Label _status;
    private readonly Label _updateStatus;
    private readonly ListView _gateways;
    /// <summary>
    /// Set only while RunAsync awaits an action. It serves as the busy flag for UpdateControls and
    /// the selection handlers, and as the source that Cancel and FormClosing cancel.
    /// </summary>
    private CancellationTokenSource? _operation;

    private static readonly Color Navy = Color.FromArgb(24, 37, 55);
    private static readonly Color Slate = Color.FromArgb(62, 78, 100);
    private static readonly Color Blue = Color.FromArgb(31, 83, 201);

    public MainForm(FeatureServer api)
    {
        _adapter = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "Adaptador ENET", Width = 365
        };
        _search = new Button { Text = "Buscar vehículo", AutoSize = true };
        _cancel = new Button { Text = "Cancelar", AutoSize = true, Enabled = false };
        _validate = new Button { Text = "Validar código", AutoSize = true, Enabled = false };
        _codeLabel = new Label { Text = "Código de autorización de SELLEVIA", AutoSize = true, Visible = false };
        _code = new TextBox
        {
            MaxLength = 128, AccessibleName = "Código de autorización de SELLEVIA",
            UseSystemPasswordChar = true, Visible = false
        };
        _status = NewLabel("", 0);
        _updateStatus = NewLabel("", 5);
        _gateways = new ListView
        {
            AccessibleName = "Vehículos detectados por ENET", Dock = DockStyle.Fill, FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable, HideSelection = false, MultiSelect = false,
            View = View.Details
        };

        _api = api;
        // Built from the server address and disposed in FormClosed.
        _updater = new DesktopUpdater(api.Address);
        Text = "ID5-6 Features";
        Font = new Font("Segoe UI", 11);
        ForeColor = Navy;
        BackColor = Color.FromArgb(246, 248, 252);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(790, 490);
        MinimumSize = new Size(640, 410);
        StartPosition = FormStartPosition.CenterScreen;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 9
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 3 holds _gateways, and the other eight rows size to their content.
        for (var row = 0; row < layout.RowCount; row++)
            layout.RowStyles.Add(row == 3
                ? new RowStyle(SizeType.Percent, 100) // The discovery results absorb spare height.
                : new RowStyle { SizeType = SizeType.AutoSize });

        var title = NewLabel("ID5-6 Features", 2);
        title.Font = new Font(Font.FontFamily, 24, FontStyle.Bold);
        var intro = NewLabel("Conecta el vehículo por ENET y busca la pasarela ZGW y la unidad NBT Evo.", 12);
        var server = NewLabel("Servidor · " + _api.Address.GetComponents(
            UriComponents.Host | UriComponents.Path | UriComponents.StrongPort, UriFormat.SafeUnescaped), 0);
        intro.ForeColor = server.ForeColor = _status.ForeColor = Slate;
        _status.AccessibleName = "Estado de la operación";
        _updateStatus.AccessibleName = "Actualizaciones del cliente";
        _updateStatus.ForeColor = Slate;
        _status.Margin = new Padding(0, 6, 0, 12);

        _search.Margin = new Padding(0, 0, 8, 0);
        _cancel.Margin = Padding.Empty;
        // Routed through RunAsync, so a click while another operation is running is ignored.
        _search.Click += async (_, _) => await RunAsync(SearchAsync);
        _cancel.Click += (_, _) => _operation?.Cancel();

        var controls = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        _adapter.Margin = new Padding(0, 0, 8, 0);
        RefreshAdapters();
        // Rebuilding on DropDown picks up adapters plugged in after start, and RefreshAdapters
        // keeps the current choice by interface index.
        _adapter.DropDown += (_, _) => RefreshAdapters();
        // In WinForms this event fires only for user changes, not for the SelectedIndex set in
        // RefreshAdapters. The old results belong to the previous adapter, so they are cleared.
        _adapter.SelectionChangeCommitted += (_, _) =>
        {
            _gateways.Items.Clear();
            _status.Text = "Busca el vehículo en el adaptador seleccionado.";
        };
        controls.Controls.AddRange([_adapter, _search, _cancel]);

        _gateways.Margin = new Padding(0, 0, 0, 10);
        _gateways.Columns.Add("VIN", 180);
        _gateways.Columns.Add("IP de la ZGW", 126);
        _gateways.Columns.Add("IP del NBT Evo", 132);
        _gateways.Columns.Add("Adaptador ENET", 206);
        // Clearing the code stops a code typed for one VIN from being sent for another. The status
        // is rewritten only when idle, so progress messages are not overwritten; ShowGateways
        // auto-selecting a single row during a search reaches this handler while _operation is
        // still set.
        _gateways.SelectedIndexChanged += (_, _) =>
        {
            _code.Clear();
            UpdateControls();
            if (_operation is null) ShowSelectionStatus();
        };

        _codeLabel.Margin = new Padding(0, 0, 0, 4);
        _code.Dock = DockStyle.Fill;
        _code.Margin = new Padding(0, 0, 8, 0);
        _code.TextChanged += (_, _) =>
        {
            UpdateControls();
            if (_operation is null) ShowSelectionStatus();
        };
        _validate.Margin = Padding.Empty;
        _validate.BackColor = Blue;
        _validate.ForeColor = Color.White;
        _validate.FlatStyle = FlatStyle.Flat;
        _validate.FlatAppearance.BorderSize = 0;
        _validate.Visible = false;
        _validate.Click += async (_, _) => await RunAsync(ValidateAndRunAsync);

        var codeRow = new TableLayoutPanel
        {
            AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2, Margin = Padding.Empty
        };
        codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        codeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        codeRow.Controls.Add(_code, 0, 0);
        codeRow.Controls.Add(_validate, 1, 0);

        layout.Controls.Add(title, 0, 0);
        layout.Controls.Add(intro, 0, 1);
        layout.Controls.Add(controls, 0, 2);
        layout.Controls.Add(_gateways, 0, 3);
        layout.Controls.Add(_codeLabel, 0, 4);
        layout.Controls.Add(codeRow, 0, 5);
        layout.Controls.Add(_status, 0, 6);
        layout.Controls.Add(_updateStatus, 0, 7);
        layout.Controls.Add(server, 0, 8);

        // A MaximumSize width with height 0 makes the AutoSize labels wrap at the panel's inner
        // width with no height limit.
        layout.Resize += (_, _) =>
        {
            var width = layout.ClientSize.Width - layout.Padding.Horizontal;
            intro.MaximumSize = _status.MaximumSize =
                _updateStatus.MaximumSize = server.MaximumSize = new Size(width, 0);
        };
        Controls.Add(layout);
        // Running StartAsync inside RunAsync keeps search and validation disabled during the
        // update check and the first search.
        Shown += async (_, _) => await RunAsync(StartAsync);
        // Cancelling here lets a pending await stop; RunAsync and the progress callback check
        // IsDisposed before touching controls.
        FormClosing += (_, _) => _operation?.Cancel();
        FormClosed += (_, _) => _updater.Dispose();
    }

    private async Task StartAsync(CancellationToken cancellationToken)
    {
        // The flag is read and then removed for this process. When it is "1" and an update is
        // found, the update is reported but not downloaded again in this run.
        var previousUpdateFailed = Environment.GetEnvironmentVariable("ID56_UPDATE_FAILED") == "1";
        Environment.SetEnvironmentVariable("ID56_UPDATE_FAILED", null);
        _updateStatus.Text = "Comprobando actualizaciones…";
        try
        {
            var update = await _updater.CheckAsync(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (update is null)
            {
                _updateStatus.Text = "El cliente está actualizado.";
            }
            else if (previousUpdateFailed)
            {
                _updateStatus.Text = "La actualización anterior no se pudo instalar. Se reintentará al volver a abrir el cliente.";
            }
            else
            {
                // Progress<T> posts reports to the UI thread asynchronously, so a report can
                // arrive after DownloadAsync returns. The flag keeps such a late report from
                // overwriting the installing or downloaded message.
                var downloading = true;
                var progress = new Progress<UpdateDownloadProgress>(value =>
                {
                    if (downloading && !IsDisposed && !cancellationToken.IsCancellationRequested)
                        _updateStatus.Text = $"Descargando la actualización {update.Version}… {value.Percentage}%";
                });
                var installer = await _updater.DownloadAsync(update, progress, cancellationToken);
                downloading = false;
                cancellationToken.ThrowIfCancellationRequested();
                // When CanInstall is false, the installer stays downloaded and unlaunched, and
                // startup goes on to the search.
                if (_updater.CanInstall)
                {
                    _updateStatus.Text = "Instalando la actualización " + update.Version + "…";
                    // Disposing the Process object releases only the handle, not the installer.
                    // Close and return end startup here, so no search runs.
                    using var installerProcess = _updater.Launch(installer);
                    Close();
                    return;
                }

                _updateStatus.Text = "Actualización " + update.Version + " descargada. Instala el cliente de SELLEVIA para recibir actualizaciones automáticas.";
            }
        }
        catch (UpdateException exception)
        {
            // An update failure is only reported; control still reaches the search below.
            _updateStatus.Text = exception.Message;
        }
        cancellationToken.ThrowIfCancellationRequested();
        await SearchAsync(cancellationToken);
    }

    /// <summary>
    /// MultiSelect is off, so the count is 0 or 1. The Tag is the Gateway stored by ShowGateways.
    /// </summary>
    private Gateway? SelectedGateway =>
        _gateways.SelectedItems.Count == 1 ? (Gateway)_gateways.SelectedItems[0].Tag! : null;

    /// <summary>
    /// Null both when nothing is selected and for the automatic entry, whose Index is null.
    /// </summary>
    private int? SelectedInterfaceIndex => (_adapter.SelectedItem as NetworkChoice)?.Index;

    private void RefreshAdapters()
    {
        var previous = SelectedInterfaceIndex;
        // The first entry always exists and has a null index, so FindAsync gets no adapter
        // restriction.
        var choices = new List<NetworkChoice> { new(null, "ENET automático (169.254.x.x)") };
        choices.AddRange(EnetDiscovery.GetWiredAdapters()
            .Select(adapter => new NetworkChoice(
                adapter.Index,
                $"{adapter.Name} ({string.Join(", ", adapter.Addresses)})")));
        _adapter.DisplayMember = nameof(NetworkChoice.Label);
        _adapter.Items.Clear();
        _adapter.Items.AddRange(choices.ToArray());
        // FindIndex compares with the previous index. For example, if adapter 12 was selected and
        // has been unplugged, restored is -1, so entry 0 is selected and stale results are
        // cleared. On the constructor's first call, previous is null and matches entry 0, so no
        // warning is shown.
        var restored = choices.FindIndex(choice => choice.Index == previous);
        _adapter.SelectedIndex = Math.Max(0, restored);
        if (restored < 0)
        {
            _gateways.Items.Clear();
            _status.Text = "El adaptador anterior ya no está disponible. Selecciona un adaptador y busca el vehículo.";
        }
    }

    /// <summary>
    /// This is the single place that derives control state from two inputs: whether an operation is
    /// running and whether the selected gateway has IsNbtEvo.
    /// </summary>
    private void UpdateControls()
    {
        var idle = _operation is null;
        var supported = SelectedGateway?.IsNbtEvo == true;
        _adapter.Enabled = idle;
        _search.Enabled = idle;
        _cancel.Enabled = !idle;
        _gateways.Enabled = idle;
        _codeLabel.Visible = _code.Visible = _validate.Visible = supported;
        _code.ReadOnly = !idle;
        // Validation needs idle state, a supported gateway and non-blank text; ValidateAndRunAsync
        // trims the code again.
        _validate.Enabled = idle && supported && !string.IsNullOrWhiteSpace(_code.Text);
        // Enter triggers validation once a supported gateway is selected, and search otherwise.
        AcceptButton = supported ? _validate : _search;
    }

    private void ShowSelectionStatus()
    {
        var gateway = SelectedGateway;
        _status.Text = gateway is null
            ? (_gateways.Items.Count > 0
                ? "Selecciona el vehículo por su VIN. La autorización requiere una unidad NBT Evo confirmada."
                : "")
            : gateway.IsNbtEvo
                ? "Introduce el código de SELLEVIA para el VIN " + gateway.Vin + "."
                : "La ZGW está identificada. No se ha podido confirmar una unidad NBT Evo.";
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Guards against a second operation; only one source is ever stored in _operation.
        if (_operation is not null) return;
        // The finally block clears _operation before this using disposes the source, so the Cancel
        // handler never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        UpdateControls();
        try
        {
            await action(cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (!IsDisposed) _status.Text = "Operación cancelada.";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "El servidor de SELLEVIA tardó demasiado en responder. Vuelve a intentarlo.";
        }
        catch (ValidationException exception)
        {
            _status.Text = exception.Message;
        }
        catch (HttpRequestException)
        {
            _status.Text = "No se pudo conectar con SELLEVIA. Comprueba la conexión a Internet.";
        }
        catch (EnetLinkUnavailableException)
        {
            // The listed results no longer match a usable link. The message depends on whether the
            // automatic entry is selected.
            _gateways.Items.Clear();
            _status.Text = SelectedInterfaceIndex is null
                ? "Conecta ENET y espera una IPv4 169.254.x.x, o selecciona el adaptador conectado al vehículo."
                : "El adaptador ENET seleccionado no tiene una IPv4 utilizable. Comprueba el cable y la configuración de Windows.";
        }
        catch (Exception exception) when (exception is NetworkInformationException or SocketException)
        {
            _status.Text = "No se pudo usar la conexión ENET. Comprueba el adaptador de red y vuelve a buscar.";
        }
        catch (SshException exception)
        {
            _status.Text = exception.Message;
        }
        finally
        {
            // Always reset, even on unhandled exceptions, so the form does not stay locked.
            _operation = null;
            if (!IsDisposed) UpdateControls();
        }
    }

    private async Task SearchAsync(CancellationToken cancellationToken)
    {
        // Clears stale rows and the code before the await, so nothing from a previous search stays
        // selectable while discovery runs.
        _code.Clear();
        _gateways.Items.Clear();
        _status.Text = "Buscando una ZGW y una unidad NBT Evo por ENET…";
        var gateways = await EnetDiscovery.FindAsync(cancellationToken, SelectedInterfaceIndex);
        cancellationToken.ThrowIfCancellationRequested();
        ShowGateways(gateways);
    }

    private void ShowGateways(IReadOnlyList<Gateway> gateways)
    {
        _gateways.BeginUpdate();
        try
        {
            _gateways.Items.Clear();
            foreach (var gateway in gateways)
            {
                var head = gateway.IsNbtEvo ? gateway.HeadUnitAddress?.ToString() : null;
                _gateways.Items.Add(new ListViewItem(
                    [gateway.Vin, gateway.Address.ToString(), head ?? "Sin confirmar", gateway.InterfaceName]) { Tag = gateway });
            }

            // Auto-selecting a single result fires SelectedIndexChanged, which clears the code and
            // refreshes the controls.
            if (_gateways.Items.Count == 1) _gateways.Items[0].Selected = true;
        }
        finally
        {
            _gateways.EndUpdate();
        }

        // With results, the status follows the selection: prompt for code, pick a VIN or
        // unconfirmed head unit.
        if (gateways.Count == 0)
            _status.Text = "No respondió ninguna ZGW. Comprueba el cable ENET y el contacto del vehículo.";
        else
            ShowSelectionStatus();
    }

    private async Task ValidateAndRunAsync(CancellationToken cancellationToken)
    {
        var code = _code.Text.Trim();
        var detected = SelectedGateway;
        // Re-checks what UpdateControls enforced, since the action can run only while the button
        // is enabled.
        if (detected is not { IsNbtEvo: true } || code.Length == 0) return;
        _status.Text = "Confirmando el VIN del vehículo seleccionado por ENET…";
        // Captured once so both rediscoveries use the same adapter as the first.
        var interfaceIndex = SelectedInterfaceIndex;
        var gateways = await EnetDiscovery.FindAsync(cancellationToken, interfaceIndex);
        cancellationToken.ThrowIfCancellationRequested();
        // If the user saw one auto-selected vehicle but two now respond, the new list is shown and
        // nothing is validated, so the user must choose explicitly.
        if (_gateways.Items.Count == 1 && gateways.Count > 1)
        {
            ShowGateways(gateways);
            return;
        }

        // Membership uses Gateway's equality, so a vehicle whose gateway data differs from the
        // selected one is treated as gone.
        if (!gateways.Contains(detected))
        {
            _gateways.Items.Clear();
            _status.Text = "El vehículo seleccionado ha cambiado o ya no responde. Vuelve a buscarlo.";
            return;
        }

        _status.Text = "Validando el código para el VIN " + detected.Vin + " con SELLEVIA…";
        var validation = await _api.ValidateAsync(code, detected, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The server may accept a code for a feature id that SshFeatureOperation does not handle;
        // that case stops after reporting the feature name.
        if (!SshFeatureOperation.Supports(validation.Feature.Id))
        {
            _status.Text = "Código válido para " + validation.Feature.Name
                + ". Esta versión del cliente no admite esa función.";
            return;
        }

        _status.Text = "Código válido para " + validation.Feature.Name + ".";
        // The modal dialog blocks while _operation stays set, so the rest of the form stays
        // locked.
        using var dialog = new SshAccessDialog(detected.HeadUnitAddress!);
        var access = dialog.ShowDialog(this) == DialogResult.OK ? dialog.Access : null;
        if (access is null)
        {
            _status.Text = "Código validado. Se canceló la comprobación SSH.";
            return;
        }

        _status.Text = "Confirmando de nuevo el vehículo y su unidad NBT Evo…";
        // Repeated because the dialog may have been open long enough for the vehicle to be
        // unplugged or swapped.
        gateways = await EnetDiscovery.FindAsync(cancellationToken, interfaceIndex);
        cancellationToken.ThrowIfCancellationRequested();
        if (!gateways.Contains(detected))
        {
            _gateways.Items.Clear();
            _status.Text = "El vehículo seleccionado ha cambiado o ya no responde. Vuelve a buscarlo.";
            return;
        }

        // Expiry is checked after the dialog and rediscovery, just before SSH, using the ExpiresAt
        // the server returned.
        if (validation.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            _status.Text = "El código ha caducado. Genera otro código en la web.";
            return;
        }

        _status.Text = "Comprobando Android Auto mediante SSH…";
        var filesFound = await SshFeatureOperation.CheckAsync(
            validation.Feature.Id, detected, access, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The code is cleared only after a completed check; every earlier return keeps it for a
        // retry.
        _code.Clear();
        _status.Text = filesFound
            ? "SSH autenticado. Se han encontrado los archivos principales de Android Auto."
            : "SSH autenticado. No se han encontrado los archivos principales de Android Auto.";
    }

    /// <summary>
    /// Left-aligned, auto-sized label whose only margin is at the bottom.
    /// </summary>
    private static Label NewLabel(string text, int bottomMargin) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, bottomMargin)
    };

    /// <summary>
    /// A null Index marks the automatic adapter entry, and Label is the text shown through
    /// DisplayMember.
    /// </summary>
    private sealed record NetworkChoice(int? Index, string Label);
}
