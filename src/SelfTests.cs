/*
 * Runs a self-check of the inventory client that uses no real hardware and no network, and writes
 * its evidence under entregas/cliente-1.1.0/qa. Run builds request bodies from the sample file in
 * ejemplos. It round-trips state through SecureStore directories under tmp and drives ApiClient
 * through in-memory HttpMessageHandler fakes. It feeds HardwareCollector a fake WMI function,
 * steps MainForm through its screens and saves PNG screenshots. Every assertion goes through
 * Check, which stops the run at the first failure and counts passes into the static counter
 * reported in resultado.json. The scenarios share state, p, d and collected, so their order
 * matters.
 */
using System.Drawing.Imaging;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlnoRio.Inventario;

internal static class SelfTests
{
    /// <summary>
    /// Number of assertions passed so far. SerialCollectorTests adds to it through the Check
    /// delegate, and the total is written to resultado.json.
    /// </summary>
    private static int checks;

    /// <summary>
    /// Throws at the first false condition, so Run aborts without writing resultado.json. The
    /// counter grows only for passing checks.
    /// </summary>
    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
        checks++;
    }

    internal static void Run()
    {
        // Paths are resolved against the working directory, which must contain
        // ejemplos/alta-simulada.json.
        var root = Environment.CurrentDirectory;
        var output = Path.Combine(root, "entregas", "cliente-1.1.0", "qa");
        Directory.CreateDirectory(output);
        var example = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "ejemplos", "alta-simulada.json")))!.AsObject();
        // A new GUID-named directory per run means Load starts from state that no earlier run has
        // left behind.
        var dir = Path.Combine(root, "tmp", "cliente-test-" + Guid.NewGuid().ToString("N"));
        var store = new SecureStore(dir);
        var state = store.Load();
        state.AcademicYear = "2026-2027";
        var p = example["person"]!.AsObject();
        var d = example["device"]!.AsObject();
        // Mutates the parsed sample in place, so the saved DeviceJson, the update body and the
        // unknown and refused stores all carry the rental value.
        d["ownership"] = "alquiler";
        // With no DeviceId and no earlier sequence, Build is expected to produce the first
        // registration, which is checked to carry the state's own secret and sequence 1.
        var register = Protocol.Build(state, p, d, example["inventory"]!.AsObject());
        Check(register["installation_secret"]!.GetValue<string>() == state.Secret, "Credencial propia en el alta");
        Check(!register["weekly_tracking_enabled"]!.GetValue<bool>(), "No activa seguimiento");
        Check(register["sequence"]!.GetValue<long>() == 1, "Secuencia inicial");
        // The report is searched as serialized text, so the secret must be absent both as a value
        // and as the field name.
        var report = Protocol.Report(register.ToJsonString()).ToJsonString();
        Check(!report.Contains(state.Secret) && !report.Contains("installation_secret"), "Informe sin secreto");

        state.PersonJson = p.ToJsonString();
        state.DeviceJson = d.ToJsonString();
        // The last argument is true for this registration and false for the update further down.
        // The checks on Authorization tie it to whether a bearer header is sent.
        state.Pending = new(Guid.NewGuid().ToString(), register.ToJsonString(), "/api/v1/registrations", true);
        store.Save(state);
        var restored = store.Load();
        // Saves and reloads, then requires the pending operation and the secret to match what was
        // saved.
        Check(restored.Pending == state.Pending && restored.Secret == state.Secret, "Reinicio conserva cuerpo y clave exactamente");
        var ciphertext = File.ReadAllBytes(Path.Combine(dir, "estado.dpapi"));
        // Reads the raw file bytes as UTF-8 and requires that the secret does not appear in them
        // as plain text.
        Check(!System.Text.Encoding.UTF8.GetString(ciphertext).Contains(state.Secret), "Credencial cifrada con DPAPI");
        // The label contains angle brackets, so the HTML check can prove they are written escaped.
        store.WriteReport(register.ToJsonString(), "INFORME FICTICIO\n<etiqueta>");
        Check(!File.ReadAllText(store.ReportPath).Contains(state.Secret) && File.ReadAllText(store.ReportPath).Contains("&lt;etiqueta&gt;"), "HTML sin secretos y texto escapado");

        // FakeHandler answers 503 to its first request and 202 to every later one. Sending the
        // original operation and then the reloaded one therefore shows that the retry after a
        // restart is byte-identical, with the same idempotency key.
        var handler = new FakeHandler();
        using (var client = new ApiClient(handler))
        {
            var r1 = client.Send(state.Pending!, state.Secret!, CancellationToken.None).GetAwaiter().GetResult();
            var r2 = client.Send(restored.Pending!, restored.Secret!, CancellationToken.None).GetAwaiter().GetResult();
            Check(r1.Status == 503 && r2.Status == 202, "Fallo temporal y reintento");
            Check(handler.Bodies.Count == 2 && handler.Bodies[0] == handler.Bodies[1] && handler.Keys[0] == handler.Keys[1], "Reintento HTTP idéntico");
            Check(handler.Uris.All(x => x == "https://dp.colegio.example/api/v1/registrations"), "Destino fijo HTTPS del colegio");
            Check(handler.Authorizations.All(x => x is null), "El alta no usa credenciales del panel");
        }
        // A refusal whose body is empty is still returned as its status, not thrown.
        using (var client = new ApiClient(new RefusingHandler("")))
            Check(client.Send(state.Pending!, state.Secret, CancellationToken.None).GetAwaiter().GetResult().Status == 409, "Un rechazo sin cuerpo JSON devuelve su estado");

        // Setting a device id and LastSequence 1 turns Build into an update, whose expected
        // sequence is 1 + 1 = 2.
        state.DeviceId = Guid.NewGuid().ToString();
        state.LastSequence = 1;
        var update = Protocol.Build(state, p, d, example["inventory"]!.AsObject());
        Check(update["sequence"]!.GetValue<long>() == 2 && update["installation_secret"] is null && update["person"] is null, "Actualización sin cambio de persona ni secreto en cuerpo");
        var updateHandler = new FakeHandler();
        using (var client = new ApiClient(updateHandler))
        {
            // The update goes to a path containing the device id and is sent with false, which the
            // check below expects to add "Bearer " plus the secret.
            var operation = new PendingOperation(Guid.NewGuid().ToString(), update.ToJsonString(), $"/api/v1/devices/{state.DeviceId}/inventory", false);
            client.Send(operation, state.Secret, CancellationToken.None).GetAwaiter().GetResult();
            Check(updateHandler.Authorizations[0] == "Bearer " + state.Secret, "Token individual solo en operación autenticada");
        }

        // Twelve hex digits with mixed case become upper-case colon-separated pairs, while an
        // all-zero address yields null.
        Check(
            HardwareCollector.Mac("001122aAbBcC") == "00:11:22:AA:BB:CC" && HardwareCollector.Mac("00:00:00:00:00:00") is null,
            "Normalización MAC");
        // Placeholder serials are refused, and a serial with leading zeros is kept as usable.
        Check(
            !HardwareCollector.UsableSerial("To be filled by O.E.M.") && !HardwareCollector.UsableSerial("---") &&
            HardwareCollector.UsableSerial("000123ABC"), "Serial genérico rechazado y ceros conservados");
        // Builds a sample of "key : value" lines that also carries fields which must not be
        // copied, such as an e-mail, a URL and a token.
        var bindingValue = HardwareCollector.ParseBinding("AzureAdJoined : YES\nDomainJoined : NO\nWorkplaceJoined : YES\nTenantId : aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa\nMdmUrl : https://privado.invalid\nUserEmail : PRIVADO@invalid\nAccessToken : SECRETO\n", "unknown");
        Check(bindingValue["entra_joined"]!.GetValue<bool>() && !bindingValue.ToJsonString().Contains("PRIVADO") && !bindingValue.ToJsonString().Contains("SECRETO") && !bindingValue.ToJsonString().Contains("MdmUrl"), "Solo campos permitidos de dsregcmd");
        // "unknown" is passed as the second argument and is expected back unchanged even though an
        // MdmUrl line is present.
        Check(bindingValue["mdm_registration"]!.GetValue<string>() == "unknown", "URL MDM no acredita gestión");
        var unknown = HardwareCollector.Unknown("query_failed");
        // A failed query is expected to keep three per-source serial readings and a null interface
        // value, not an empty array.
        Check(unknown["serial_number"]!["source_readings"]!.AsArray().Count == 3 && unknown["network_interfaces"]!["value"] is null, "Fallo no inventa hardware o una colección vacía");
        var collected = HardwareCollector.Collect(FakeWmi, () => new JsonObject { ["status"] = "unavailable", ["source"] = "synthetic.invalid", ["collected_at"] = Protocol.Now(), ["reason_code"] = "unsupported" }, null);
        // Passing Check lets the serial tests add their assertions to the shared counter.
        var alternateSerials = SerialCollectorTests.Run(Check);
        File.WriteAllText(Path.Combine(output, "series-alternativas.json"), alternateSerials.ToJsonString());
        // FakeWmi returns "000123abc", so the expected "000123ABC" shows the value is upper-cased
        // with its leading zeros kept.
        Check(collected["serial_number"]!["value"]!.GetValue<string>() == "000123ABC", "Serie del firmware sin perder ceros");
        Check(collected["network_interfaces"]!["value"]!.AsArray().Count == 2, "Recoge Wi-Fi y Ethernet físicos");
        // FakeWmi reports two modules of 8589934592 bytes, and 2 × 8589934592 = 17179869184 (16
        // GiB).
        Check(collected["ram_bytes"]!["value"]!.GetValue<ulong>() == 17179869184, "RAM de los módulos");
        // Drive D: has a null FreeSpace, so only C: is expected in the list and the enumeration is
        // flagged incomplete rather than D: being listed with zero free space.
        Check(collected["volumes"]!["value"]!.AsArray().Count == 1 && !collected["volumes"]!["enumeration_complete"]!.GetValue<bool>(), "Espacio libre ausente no se inventa como cero");
        // Every WMI query and the binding probe throw access denied, and the fields must come back
        // unavailable or null.
        var denied = HardwareCollector.Collect((_, _, _, _) => throw new UnauthorizedAccessException(), () => throw new UnauthorizedAccessException(), null);
        Check(denied["manufacturer"]!["status"]!.GetValue<string>() == "unavailable" && denied["network_interfaces"]!["value"] is null, "Restricción de permisos mantiene campos desconocidos");
        File.WriteAllText(Path.Combine(output, "alta-cliente-sin-secreto.json"), report);
        File.WriteAllText(Path.Combine(output, "actualizacion-cliente.json"), update.ToJsonString());
        File.WriteAllText(Path.Combine(output, "inventario-desconocido.json"), unknown.ToJsonString());
        File.WriteAllText(Path.Combine(output, "inventario-recolector-sintetico.json"), collected.ToJsonString());

        // Returns the saved state to its pre-registration form before the first form is rendered
        // from it.
        state.DeviceId = null;
        state.LastSequence = 0;
        store.Save(state);
        // Null collector and client, so this form is only built and rendered.
        using (var render = new MainForm(store, null, null))
        {
            Render(render, Path.Combine(output, "vista-programa.png"));
            Check(render.Controls.Count > 0 && render.Text.Contains("AlnoRio"), "Formulario generado con datos ficticios");
        }

        // Read now and used only for the process_is_elevated flag in resultado.json.
        var principal = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
        // Each form scenario gets its own suffixed directory, so pending, sequence and blocked
        // state never leak between them.
        var userDir = dir + "-wizard";
        var userStore = new SecureStore(userDir);
        var userState = userStore.Load();
        userState.AcademicYear = "2026-2027";
        userStore.Save(userState);
        var userHandler = new WizardHandler();
        // The collector returns a deep clone so the form cannot alter the shared collected object.
        // WizardHandler fails the first send with 503 and accepts the next.
        using (var userForm = new MainForm(userStore, _ => Task.FromResult(collected.DeepClone().AsObject()), new ApiClient(userHandler)))
        {
            ((TextBox)userForm.Controls.Find("email", true).Single()).Text = "persona.ficticia@colegio.example";
            ((TextBox)userForm.Controls.Find("given", true).Single()).Text = "Persona ficticia";
            ((TextBox)userForm.Controls.Find("surnames", true).Single()).Text = "Ejemplo";
            ((ComboBox)userForm.Controls.Find("role", true).Single()).SelectedIndex = 2;
            Render(userForm, Path.Combine(output, "vista-datos.png"));
            // Renders at a wide and then a compact size. The same next button is checked at both,
            // and compact must still keep it inside the client area.
            userForm.ClientSize = new Size(1380, 980);
            Render(userForm, Path.Combine(output, "vista-datos-amplia.png"));
            var wideNext = userForm.Controls.Find("next", true).Single();
            Check(wideNext.Height >= 54 && WithinClient(userForm, wideNext), "Botón principal grande y accesible en ventana amplia");
            userForm.ClientSize = new Size(900, 650);
            Render(userForm, Path.Combine(output, "vista-datos-compacta.png"));
            Check(WithinClient(userForm, wideNext), "Botón siguiente visible en ventana compacta; contenido desplazable");
            userForm.ClientSize = new Size(1180, 900);
            // Preparing must move to Review while WizardHandler has seen no request.
            userForm.PrepareForTest().GetAwaiter().GetResult();
            Check(userForm.ScreenForTest == "Review" && userHandler.Bodies.Count == 0, "Siguiente solo recoge y muestra revisión; no envía");
            // Role index 2 is expected to map to "Otros" in position_description, and index 1
            // further down to "Trabajador".
            Check(JsonNode.Parse(userForm.PreparedForTest!)!["person"]!["position_description"]!.ToString() == "Otros", "Otros se traduce al contrato compatible");
            Render(userForm, Path.Combine(output, "vista-revision.png"));
            userForm.GoBack();
            Check(userForm.ScreenForTest == "Data", "Atrás permite corregir antes de enviar");
            ((ComboBox)userForm.Controls.Find("role", true).Single()).SelectedIndex = 1;
            userForm.PrepareForTest().GetAwaiter().GetResult();
            Check(JsonNode.Parse(userForm.PreparedForTest!)!["person"]!["position_description"]!.ToString() == "Trabajador", "Trabajador conserva su categoría sin texto libre");
            File.WriteAllText(Path.Combine(output, "alta-trabajador-sin-secreto.json"), Protocol.Report(userForm.PreparedForTest!).ToJsonString());
            // First real send gets the handler's 503, so the pending operation must be saved and
            // the form must stay on Review.
            userForm.SendForTest().GetAwaiter().GetResult();
            Check(userStore.Load().Pending is not null && userForm.ScreenForTest == "Review", "Un fallo conserva la operación pendiente y la revisión");
            // A new form over the same store, with no client, must reopen Review with the exact
            // pending body.
            using (var restarted = new MainForm(userStore, null, null))
                Check(restarted.ScreenForTest == "Review" && restarted.PreparedForTest == userStore.Load().Pending!.Body, "Al reiniciar se retoma el mismo envío pendiente");
            // Going back is expected to be refused while a sent operation is still pending.
            userForm.GoBack();
            Check(userForm.ScreenForTest == "Review", "No se modifica un envío que pudo llegar al servidor");
            // Second request gets 202 with the installation_id echoed from the body, which clears
            // Pending and reaches Done.
            userForm.SendForTest().GetAwaiter().GetResult();
            Check(userForm.ScreenForTest == "Done" && userStore.Load().Pending is null, "El acuse válido abre la pantalla final");
            Check(userHandler.Bodies.Count == 2 && userHandler.Bodies[0] == userHandler.Bodies[1] && userHandler.Keys[0] == userHandler.Keys[1], "El asistente reintenta exactamente el mismo envío");
            Render(userForm, Path.Combine(output, "vista-enviado.png"));
            // From Done, an update is prepared and sent as the next sequence, without the secret.
            userForm.PrepareForTest().GetAwaiter().GetResult();
            var updateBody = JsonNode.Parse(userForm.PreparedForTest!)!;
            Check(userForm.ScreenForTest == "Review" && updateBody["sequence"]!.GetValue<long>() == 2 && updateBody["installation_secret"] is null, "La actualización desde la pantalla final lleva la secuencia 2 sin secreto");
            userForm.SendForTest().GetAwaiter().GetResult();
            Check(userForm.ScreenForTest == "Done" && userStore.Load().LastSequence == 2, "La actualización aceptada guarda la secuencia 2");
        }

        var unknownDir = dir + "-unknown";
        var unknownStore = new SecureStore(unknownDir);
        var unknownState = unknownStore.Load();
        unknownState.AcademicYear = "2026-2027";
        unknownState.PersonJson = p.ToJsonString();
        unknownState.DeviceJson = d.ToJsonString();
        unknownStore.Save(unknownState);
        // Collector yields the all-unknown inventory, so Review must still be reachable and the
        // send button must stay inside a compact window.
        using (var unknownForm = new MainForm(unknownStore, _ => Task.FromResult(HardwareCollector.Unknown("query_failed")), new ApiClient(new WizardHandler())))
        {
            unknownForm.PrepareForTest().GetAwaiter().GetResult();
            Check(unknownForm.ScreenForTest == "Review", "Datos desconocidos permiten revisión sin exigir administrador");
            Render(unknownForm, Path.Combine(output, "vista-serie-ausente.png"));
            unknownForm.ClientSize = new Size(900, 650);
            Render(unknownForm, Path.Combine(output, "vista-serie-ausente-compacta.png"));
            Check(WithinClient(unknownForm, unknownForm.Controls.Find("send", true).Single()), "Botón enviar accesible con serie ausente en ventana compacta");
        }

        // An e-mail without @ stays on Data; an answer that is neither accepted nor temporary blocks
        // the installation, also after a restart.
        var refusedStore = new SecureStore(dir + "-refused");
        // Only PersonJson is saved here, with no DeviceJson, before the refusal scenario.
        var refusedState = refusedStore.Load();
        refusedState.AcademicYear = "2026-2027";
        refusedState.PersonJson = p.ToJsonString();
        refusedStore.Save(refusedState);
        // RefusingHandler answers 409 to every request, which is neither accepted nor temporary.
        using (var refusedForm = new MainForm(refusedStore, _ => Task.FromResult(collected.DeepClone().AsObject()), new ApiClient(new RefusingHandler())))
        {
            var emailBox = (TextBox)refusedForm.Controls.Find("email", true).Single();
            // Text without @ must keep the form on Data with nothing prepared.
            emailBox.Text = "persona.ficticia.colegio.example";
            refusedForm.PrepareForTest().GetAwaiter().GetResult();
            Check(refusedForm.ScreenForTest == "Data" && refusedForm.PreparedForTest is null, "Un correo sin @ no pasa de los datos");
            emailBox.Text = "persona.ficticia@colegio.example";
            refusedForm.PrepareForTest().GetAwaiter().GetResult();
            refusedForm.SendForTest().GetAwaiter().GetResult();
            Check(refusedForm.ScreenForTest == "Blocked" && refusedStore.Load().Blocked, "Un rechazo del servidor bloquea la instalación");
        }
        // A new form over the refused store must open directly on Blocked.
        using (var restarted = new MainForm(refusedStore, null, null))
            Check(restarted.ScreenForTest == "Blocked", "La instalación bloqueada sigue bloqueada al reiniciar");

        // checks and process_is_elevated are computed. The other flags and the version are written
        // as given.
        File.WriteAllText(Path.Combine(output, "resultado.json"), new JsonObject
        {
            ["checks"] = checks,
            ["passed"] = true,
            ["real_hardware_queried"] = false,
            ["process_is_elevated"] = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator),
            ["server_contacted"] = false,
            ["client_version"] = Protocol.Version
        }.ToJsonString());
    }

    /// <summary>
    /// Maps the control's client rectangle to screen coordinates and back into the form's client
    /// coordinates, which works through nested containers. For example, a 54-pixel button at y 600
    /// in a 650-high client ends at 654 and returns false.
    /// </summary>
    private static bool WithinClient(Form form, Control control)
    {
        var bounds = form.RectangleToClient(control.RectangleToScreen(control.ClientRectangle));
        return form.ClientRectangle.Contains(bounds);
    }

    /// <summary>
    /// Shows the form far off-screen, forces every window handle into existence, lays the controls
    /// out, draws the form into a form-sized bitmap saved as PNG, then hides the form without
    /// disposing it so later steps can keep using it.
    /// </summary>
    private static void Render(Form form, string path)
    {
        // Reading Handle creates the native window. Children are realized before the parent's
        // layout runs so they exist when it is measured.
        void Realize(Control control)
        {
            _ = control.Handle;
            foreach (Control child in control.Controls) Realize(child);
            control.PerformLayout();
        }

        // Set only when the form is a MainForm.
        if (form is MainForm render) render.RenderingForTest = true;
        form.ShowInTaskbar = false;
        form.StartPosition = FormStartPosition.Manual;
        form.Location = new(-20000, -20000);
        form.Show();
        Application.DoEvents();
        Realize(form);
        using var bitmap = new Bitmap(form.Width, form.Height);
        form.DrawToBitmap(bitmap, new(0, 0, form.Width, form.Height));
        bitmap.Save(path, ImageFormat.Png);
        form.Hide();
    }

    /// <summary>
    /// Answers only the WMI classes the collector is expected to query. Adapter and logical-disk
    /// rows require the exact filter strings, and any other query throws so an unexpected query
    /// fails the run.
    /// </summary>
    private static List<Dictionary<string, object?>> FakeWmi(string cls, string[] fields, string ns, string filter) => cls switch
    {
        "Win32_BIOS" or "Win32_SystemEnclosure" => [Row(("SerialNumber", "000123abc"))],
        "Win32_ComputerSystemProduct" => [Row(("IdentifyingNumber", "000123abc"))],
        "Win32_ComputerSystem" => [Row(("Manufacturer", "Fabricante ficticio"), ("Model", "Modelo ficticio"), ("TotalPhysicalMemory", 17179869184UL))],
        "Win32_PhysicalMemory" => [Row(("Capacity", 8589934592UL)), Row(("Capacity", 8589934592UL))],
        "Win32_Processor" => [Row(("Name", "Procesador ficticio"))],
        "Win32_OperatingSystem" => [Row(("Caption", "Windows 11 Education ficticio"), ("Version", "10.0.00000"), ("BuildNumber", "00000"))],
        "MSFT_NetAdapter" when filter == "HardwareInterface = TRUE AND Virtual = FALSE" => [
            Row(("InterfaceType", 71), ("NdisPhysicalMedium", 9), ("InterfaceGuid", "wifi.invalid"), ("InterfaceIndex", 1), ("NetworkAddresses", new[] { "020000000001" }), ("PermanentAddress", "020000000002"), ("MediaConnectState", 1)),
            Row(("InterfaceType", 6), ("NdisPhysicalMedium", 14), ("InterfaceGuid", "ethernet.invalid"), ("InterfaceIndex", 2), ("NetworkAddresses", new[] { "020000000003" }), ("PermanentAddress", "020000000004"), ("MediaConnectState", 2))
        ],
        "Win32_DiskDrive" => [Row(("Index", 0), ("Model", "Disco ficticio"), ("Size", 500000000000UL), ("MediaType", "Fixed hard disk media"))],
        "Win32_LogicalDisk" when filter == "DriveType = 3" => [
            Row(("DeviceID", "C:"), ("Size", 500000000000UL), ("FreeSpace", 100000000000UL)),
            Row(("DeviceID", "D:"), ("Size", 100000000000UL), ("FreeSpace", null))
        ],
        _ => throw new InvalidDataException("Consulta fuera del alcance aprobado.")
    };

    /// <summary>
    /// Builds one WMI row. A repeated key throws because ToDictionary rejects duplicates.
    /// </summary>
    internal static Dictionary<string, object?> Row(params (string Key, object? Value)[] values) =>
        values.ToDictionary(x => x.Key, x => x.Value);

    /// <summary>
    /// Records each body and idempotency key. It answers 503 to the first request and 202 with a
    /// receipt echoing installation_id to later ones.
    /// </summary>
    private sealed class WizardHandler : HttpMessageHandler
    {
        internal List<string> Bodies { get; } = [];
        internal List<string> Keys { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            var body = await request.Content!.ReadAsStringAsync(cancellationToken);
            Bodies.Add(body);
            // Single requires exactly one Idempotency-Key header, so a missing or repeated header
            // throws inside the test.
            Keys.Add(request.Headers.GetValues("Idempotency-Key").Single());
            var response = new JsonObject
            {
                ["status"] = "received",
                ["installation_id"] = JsonNode.Parse(body)!["installation_id"]!.ToString(),
                ["device_id"] = "aaaaaaaa-aaaa-4aaa-8aaa-aaaaaaaaaaaa",
                ["received_at"] = Protocol.Now()
            };
            // Bodies.Count is read after the Add, so 1 identifies the first request.
            return new HttpResponseMessage(Bodies.Count == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.Accepted)
            {
                Content = new StringContent(Bodies.Count == 1 ? """{"error_code":"temporarily_unavailable"}""" : response.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
            };
        }
    }

    /// <summary>
    /// Always answers 409 with the given body and sets no content type. An empty body checks that a
    /// non-JSON refusal is still returned as a status.
    /// </summary>
    private sealed class RefusingHandler(string body = """{"error_code":"conflict"}""") : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Conflict) { Content = new StringContent(body) });
    }

    /// <summary>
    /// Records the body, key, absolute URI and Authorization header of each request. It answers 503
    /// first and 202 afterwards.
    /// </summary>
    private sealed class FakeHandler : HttpMessageHandler
    {
        internal List<string> Bodies { get; } = [];
        internal List<string> Keys { get; } = [];
        internal List<string> Uris { get; } = [];
        internal List<string?> Authorizations { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            Bodies.Add(await request.Content!.ReadAsStringAsync(cancellationToken));
            Keys.Add(request.Headers.GetValues("Idempotency-Key").Single());
            Uris.Add(request.RequestUri!.AbsoluteUri);
            // Null when the request carries no Authorization header, which is what the
            // registration check expects.
            Authorizations.Add(request.Headers.Authorization?.ToString());
            return new HttpResponseMessage(Bodies.Count == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.Accepted)
            {
                Content = new StringContent(Bodies.Count == 1 ? """{"error_code":"temporarily_unavailable"}""" : """{"status":"received"}""", System.Text.Encoding.UTF8, "application/json")
            };
        }
    }
}
