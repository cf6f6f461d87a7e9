/*
 * Runs a wizard for registering this machine or updating its inventory, and keeps a ClientState
 * that the SecureStore loads in the constructor and saves after each change, so a restart resumes
 * at the right screen. The constructor fills the fields from the saved state and opens Blocked,
 * Review, Done or Data. OnShown fetches the academic year, and Next stays disabled until it
 * arrives. Prepare checks the declared data, collects the inventory, builds the body and writes
 * the report. Send saves a PendingOperation before the first attempt and resends it until the
 * server accepts it (Done), asks for a retry (left pending), or refuses it (Blocked).
 */
using System.Text;
using System.Text.Json.Nodes;

namespace AlnoRio.Inventario;

/// <summary>
/// The wizard: Data (personal data), Review (what will be sent, and where the report was saved),
/// then Done with the receipt, or Blocked when the server refused the operation.
/// </summary>
sealed class MainForm : Form
{
    // Item i of the role box is sent as Roles[i].
    static readonly string[] Roles = ["Docente", "Trabajador", "Otros"];
    /// <summary>
    /// The ownership box lists these same strings, so its SelectedIndex picks the value that is
    /// sent.
    /// </summary>
    static readonly string[] Ownerships = ["colegio", "propio", "alquiler"];

    readonly SecureStore store;
    readonly Func<CancellationToken, Task<JsonObject>> collector;
    readonly ApiClient api;
    readonly ClientState state;
    readonly CancellationTokenSource closing = new();
    readonly Dictionary<string, Control> screens = [];
    readonly TextBox email = Field("email"), given = Field("given"), surnames = Field("surnames");
    /// <summary>
    /// The third label shown differs from Roles[2], so the sent value comes from the selected
    /// index, not from the box's text.
    /// </summary>
    readonly ComboBox role = Choice("role", "Docente", "Trabajador", "Otros / otra función");
    readonly ComboBox ownership = Choice("ownership", Ownerships);
    readonly Button next = Action("next", "Siguiente"), back = Action("back", "Atrás"), send = Action("send", "Enviar"), update = Action("update", "Actualizar inventario");
    readonly Label status = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(160, 40, 40), Padding = new(16, 0, 0, 0) };
    readonly TextBox preview = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 820, Height = 360 };
    readonly Label reviewReport = Caption(""), receipt = Caption("");
    /// <summary>
    /// JSON text of the body that Review shows and Send sends, set by Prepare or restored from a
    /// saved pending operation.
    /// </summary>
    string? prepared;

    /// <summary>
    /// Test hooks: RenderingForTest makes OnShown skip the configuration call, and ScreenForTest
    /// holds the last name passed to ShowScreen.
    /// </summary>
    internal bool RenderingForTest { get; set; }
    internal string ScreenForTest { get; private set; } = "";
    internal string? PreparedForTest => prepared;

    internal MainForm(SecureStore store, Func<CancellationToken, Task<JsonObject>>? collector, ApiClient? api)
    {
        this.store = store;
        // The default collector runs HardwareCollector.Collect on the thread pool, and the token
        // only stops it from starting.
        this.collector = collector ?? (token => Task.Run(() => HardwareCollector.Collect(), token));
        this.api = api ?? new ApiClient();
        state = store.Load();

        Text = "AlnoRio · Inventario de dispositivos";
        Font = Brand.Font(11);
        BackColor = Color.White;
        ClientSize = new Size(1180, 900);
        MinimumSize = new Size(720, 560);

        PictureBox logo = new() { Image = Brand.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 200 };
        Label title = new() { Text = "Inventario de dispositivos", Font = Brand.Font(18, true), ForeColor = Color.FromArgb(23, 52, 82), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new(16, 0, 0, 0) };
        Panel header = new() { Dock = DockStyle.Top, Height = 88, Padding = new(16), BackColor = Color.FromArgb(238, 243, 248) };
        header.Controls.AddRange([title, logo]);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new(8) };
        buttons.Controls.AddRange([next, send, update, back]);
        Panel bar = new() { Dock = DockStyle.Bottom, Height = 84, BackColor = Color.FromArgb(238, 243, 248) };
        bar.Controls.AddRange([status, buttons]);

        // Starting at index 0 keeps Ownerships[ownership.SelectedIndex] in Prepare from reading
        // index -1.
        ownership.SelectedIndex = 0;
        screens["Data"] = Screen(Caption("Tus datos", true),
            Caption("Estos datos identifican a quien registra el dispositivo. Se declaran aquí y no se verifican."),
            Caption("Correo electrónico del colegio"), email, Caption("Nombre"), given, Caption("Apellidos"), surnames,
            Caption("Puesto"), role, Caption("El dispositivo es"), ownership);
        screens["Review"] = Screen(Caption("Revisa lo que se enviará", true), preview, reviewReport);
        screens["Done"] = Screen(Caption("Inventario recibido", true), receipt);
        screens["Blocked"] = Screen(Caption("Envío rechazado", true),
            Caption("El servidor del colegio no ha aceptado este dispositivo. No vuelvas a intentarlo: contacta con informática."));
        // WinForms docks the highest-indexed controls first, so the header and the bar take their
        // edges and the visible screen fills the rest.
        Controls.AddRange([.. screens.Values, bar, header]);

        if (state.PersonJson is not null)
        {
            JsonNode person = JsonNode.Parse(state.PersonJson)!;
            email.Text = person["email"]?.ToString();
            given.Text = person["given_names"]?.ToString();
            surnames.Text = person["surnames"]?.ToString();
            // A stored role that is not in Roles gives -1, which leaves the box empty, so Prepare
            // asks for every field again.
            role.SelectedIndex = Array.IndexOf(Roles, person["position_description"]?.ToString());
        }
        if (state.DeviceJson is not null)
        {
            // An unknown stored ownership falls back to the first entry instead of -1.
            ownership.SelectedIndex = Math.Max(0, Array.IndexOf(Ownerships, JsonNode.Parse(state.DeviceJson)!["ownership"]?.ToString()));
        }

        // Next and update share Prepare; whether it builds a registration or an update depends
        // only on state.DeviceId.
        next.Click += async (_, _) => await Prepare();
        update.Click += async (_, _) => await Prepare();
        send.Click += async (_, _) => await Send();
        back.Click += (_, _) => GoBack();

        // Blocked outranks everything. A pending operation reopens Review with the exact body
        // already saved, and a known device without one goes to Done.
        if (state.Blocked)
        {
            ShowScreen("Blocked");
        }
        else if (state.Pending is not null)
        {
            prepared = state.Pending.Body;
            ShowReview();
        }
        else if (state.DeviceId is not null)
        {
            ShowDone();
        }
        else
        {
            ShowScreen("Data");
        }
    }

    internal Task PrepareForTest() => Prepare();

    internal Task SendForTest() => Send();

    /// <summary>
    /// Back is allowed only while no send has been tried for this body: the server may already
    /// hold a body that was sent, and a retry must repeat it exactly.
    /// </summary>
    internal void GoBack()
    {
        if (state.Pending is not null) return;
        if (state.DeviceId is null) ShowScreen("Data"); else ShowDone();
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // The academic year is fetched once and persisted, so later starts skip the call.
        if (state.AcademicYear is not null || RenderingForTest) return;
        try
        {
            JsonObject configuration = await api.Configuration(closing.Token);
            // A missing or non-string academic_year throws here and ends in the catch below,
            // leaving Next disabled.
            state.AcademicYear = configuration["academic_year"]!.GetValue<string>();
            store.Save(state);
            next.Enabled = true;
            // Status is touched only on the Data screen, so the messages of other screens are not
            // overwritten.
            if (ScreenForTest == "Data") status.Text = "";
        }
        catch (Exception ex)
        {
            if (ScreenForTest == "Data") status.Text = "No se puede registrar todavía: " + ex.Message;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Cancelling first lets an in-flight configuration call, collection or send stop
            // before the client is disposed.
            closing.Cancel();
            api.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Collects the inventory and builds the body, registration or update, that Review shows and
    /// Send sends; nothing leaves the machine here.
    /// </summary>
    async Task Prepare()
    {
        JsonObject person = [], device = [];
        // Person and device data are gathered only for a registration; for an update both stay
        // empty objects.
        if (state.DeviceId is null)
        {
            // The checks use trimmed text, and the email check only requires an '@', so " a@b "
            // passes and is sent as "a@b".
            if (email.Text.Trim().Length == 0 || given.Text.Trim().Length == 0 || surnames.Text.Trim().Length == 0 || role.SelectedIndex < 0)
            {
                status.Text = "Rellena todos los campos.";
                return;
            }
            if (!email.Text.Contains('@'))
            {
                status.Text = "El correo electrónico no es válido.";
                return;
            }
            person = new()
            {
                ["email"] = email.Text.Trim(),
                ["given_names"] = given.Text.Trim(),
                ["surnames"] = surnames.Text.Trim(),
                ["position_description"] = Roles[role.SelectedIndex],
                ["academic_year"] = state.AcademicYear
            };
            device = new() { ["ownership"] = Ownerships[ownership.SelectedIndex] };
            // The declared data is saved before the collection starts, so it survives a restart
            // even if the collection fails.
            state.PersonJson = person.ToJsonString();
            state.DeviceJson = device.ToJsonString();
            store.Save(state);
        }
        UseWaitCursor = true;
        status.Text = "Recogiendo el inventario del equipo…";
        try
        {
            JsonObject inventory = await collector(closing.Token);
            prepared = Protocol.Build(state, person, device, inventory).ToJsonString();
            // ShowReview sets preview.Text, and the report stores that text; swapping these two
            // lines would save the previous preview.
            ShowReview();
            store.WriteReport(prepared, preview.Text);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// The first try stores the operation before it is sent; every later try sends that same
    /// operation again, with the same body and key.
    /// </summary>
    async Task Send()
    {
        // The operation is built only once, with a new Guid as its key and a path chosen by
        // whether a device id exists. It is saved before the network call, so after a crash or
        // failure the same key and body are sent again.
        if (state.Pending is null)
        {
            bool registration = state.DeviceId is null;
            state.Pending = new PendingOperation(Guid.NewGuid().ToString(), prepared!,
                registration ? "/api/v1/registrations" : $"/api/v1/devices/{state.DeviceId}/inventory", registration);
            store.Save(state);
            // Back disappears as soon as an operation is pending, and GoBack refuses too, so the
            // body can no longer change.
            back.Visible = false;
        }
        PendingOperation operation = state.Pending;
        ApiResult result;
        // Send is disabled during the call so a second click cannot start a parallel send; finally
        // re-enables it even after an exception.
        send.Enabled = false;
        status.Text = "Enviando…";
        try
        {
            result = await api.Send(operation, state.Secret, closing.Token);
        }
        catch (Exception)
        {
            // The pending operation stays saved, so the next click repeats exactly the same
            // request.
            status.Text = "No se ha podido contactar con el servidor. Pulsa Enviar para reintentar el mismo envío.";
            return;
        }
        finally
        {
            send.Enabled = true;
        }

        // A registration counts only if the 202 echoes this installation's id and carries a device
        // id. A 202 with another installation_id matches no branch below except the last, so it
        // blocks.
        if (result.Status == 202 && (!operation.Registration ||
            (result.Body["installation_id"]?.ToString() == state.InstallationId && result.Body["device_id"] is not null)))
        {
            if (operation.Registration) state.DeviceId = result.Body["device_id"]!.ToString();
            // The sequence is read from the body that was sent, not recomputed.
            state.LastSequence = JsonNode.Parse(operation.Body)!["sequence"]!.GetValue<long>();
            state.LastReceiptJson = result.Body.ToJsonString();
            // The pending operation is cleared only after the receipt is accepted, and it is saved
            // together with the receipt.
            state.Pending = null;
            store.Save(state);
            ShowDone();
        }
        else if (result.Status >= 500 || result.Status == 408 || result.Status == 429)
        {
            status.Text = $"El servidor no está disponible ahora ({result.Status}). Pulsa Enviar para reintentar el mismo envío.";
        }
        else
        {
            // Every other status, such as 400, 401, 403 or 409, blocks for good, because it is
            // saved and the next start opens Blocked.
            state.Blocked = true;
            store.Save(state);
            ShowScreen("Blocked");
        }
    }

    void ShowReview()
    {
        // This needs prepared to be set; the preview is always rebuilt from the body text, never
        // from the form fields.
        preview.Text = Preview(JsonNode.Parse(prepared!)!.AsObject());
        reviewReport.Text = "Informe guardado en: " + store.ReportPath;
        ShowScreen("Review");
    }

    void ShowDone()
    {
        // Receipt fields may be missing; the device id falls back to state.DeviceId.
        JsonNode? last = state.LastReceiptJson is null ? null : JsonNode.Parse(state.LastReceiptJson);
        receipt.Text = $"Recibido por el servidor: {last?["received_at"]}\nIdentificador del dispositivo: {last?["device_id"] ?? state.DeviceId}\n" +
            $"Informe guardado en: {store.ReportPath}\n\nCuando cambie el equipo, pulsa «Actualizar inventario».";
        ShowScreen("Done");
    }

    void ShowScreen(string screen)
    {
        // Exactly one screen is visible; each button appears only on its own screen.
        foreach (KeyValuePair<string, Control> item in screens) item.Value.Visible = item.Key == screen;
        next.Visible = screen == "Data";
        next.Enabled = state.AcademicYear is not null;
        send.Visible = screen == "Review";
        back.Visible = screen == "Review" && state.Pending is null;
        update.Visible = screen == "Done";
        // Each screen change clears the status unless Data is still waiting for the academic year.
        status.Text = screen == "Data" && state.AcademicYear is null ? "Consultando el curso escolar…" : "";
        ScreenForTest = screen;
    }

    /// <summary>
    /// The readable text of a body, as Review shows it and the local report keeps it.
    /// </summary>
    static string Preview(JsonObject body)
    {
        JsonNode inventory = body["inventory"]!;
        // A reading counts only when its status is "collected"; {"status":"collected","value":"X"}
        // gives X, and any other status gives null, shown as "no disponible".
        static JsonNode? Value(JsonNode? reading) => reading?["status"]?.ToString() == "collected" ? reading["value"] : null;
        // Bytes uses decimal gigabytes with at most one decimal in the current culture:
        // 16000000000 gives "16 GB" and 512110190592 gives "512.1 GB".
        static string Bytes(JsonNode? bytes) => bytes is null ? "no disponible" : $"{bytes.GetValue<ulong>() / 1e9:0.#} GB";
        // A collected empty array shows "ninguno", a missing or non-array reading shows "no
        // disponible", and other items are joined with "; ".
        string List(string field, Func<JsonNode, string> line) =>
            Value(inventory[field]) is JsonArray items ? (items.Count == 0 ? "ninguno" : string.Join("; ", items.Select(x => line(x!)))) : "no disponible";

        StringBuilder text = new();
        // A person object marks a registration body; an update body shows its sequence instead.
        if (body["person"] is JsonNode person)
        {
            text.AppendLine("Identidad declarada, sin verificar:")
                .AppendLine($"  {person["given_names"]} {person["surnames"]} <{person["email"]}>")
                .AppendLine($"  Puesto: {person["position_description"]} · Curso: {person["academic_year"]} · Dispositivo: {body["device"]?["ownership"]}");
        }
        else
        {
            text.AppendLine($"Actualización de inventario número {body["sequence"]}.");
        }
        JsonNode? serial = Value(inventory["serial_number"]);
        text.AppendLine(serial is null ? "Número de serie: no se ha podido leer" : $"Número de serie: {serial}")
            .AppendLine($"Fabricante: {Value(inventory["manufacturer"]) ?? "no disponible"}")
            .AppendLine($"Modelo: {Value(inventory["model"]) ?? "no disponible"}")
            .AppendLine($"Procesador: {Value(inventory["processor"])?["name"] ?? "no disponible"}")
            .AppendLine($"Memoria: {Bytes(Value(inventory["ram_bytes"]))}");
        JsonNode? system = Value(inventory["operating_system"]);
        text.AppendLine(system is null ? "Sistema: no disponible" : $"Sistema: {system["edition"]} {system["version"]} (compilación {system["build"]})")
            .AppendLine("Discos: " + List("physical_disks", x => $"{x["model"] ?? x["local_disk_key"]} {Bytes(x["capacity_bytes"])}"))
            .AppendLine("Volúmenes: " + List("volumes", x => $"{x["local_volume_key"]} {Bytes(x["capacity_bytes"])}, {Bytes(x["free_bytes"])} libres"))
            .AppendLine("Interfaces de red: " + List("network_interfaces", x => $"{x["transport"]} {x["current_mac"] ?? x["permanent_mac"]} ({x["connection_state"]})"));
        return text.ToString();
    }

    static FlowLayoutPanel Screen(params Control[] controls)
    {
        FlowLayoutPanel screen = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new(32, 20, 32, 20) };
        screen.Controls.AddRange(controls);
        return screen;
    }

    /// <summary>
    /// A maximum width of 820 with a height of 0 makes AutoSize captions wrap instead of widening
    /// the screen; headings drop the top margin.
    /// </summary>
    static Label Caption(string text, bool heading = false) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(820, 0), Margin = new(0, heading ? 0 : 12, 0, 4),
        Font = heading ? Brand.Font(16, true) : Brand.Font(11), ForeColor = Color.FromArgb(23, 52, 82)
    };

    static TextBox Field(string name) => new() { Name = name, Width = 520 };

    /// <summary>
    /// DropDownList allows only the listed items, so SelectedIndex is either a valid index or -1.
    /// </summary>
    static ComboBox Choice(string name, params string[] items)
    {
        ComboBox box = new() { Name = name, Width = 520, DropDownStyle = ComboBoxStyle.DropDownList };
        box.Items.AddRange(items);
        return box;
    }

    static Button Action(string name, string text) => new()
    {
        Name = name, Text = text, AutoSize = true, MinimumSize = new Size(160, 56), Margin = new(8, 4, 8, 4),
        Font = Brand.Font(12, true), BackColor = Color.FromArgb(23, 52, 82), ForeColor = Color.White, FlatStyle = FlatStyle.Flat
    };
}
