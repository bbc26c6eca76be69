/*
 * End-to-end tests of MainForm, EnetDiscovery, SshFeatureOperation and DesktopUpdater against
 * ENET, SSH and SELLEVIA servers that are already running. Form tests open MainForm through
 * FormDriver and wait for its status and update labels to show exact texts, while the other tests
 * call the classes directly. Tests that need a newer release write an installer into
 * SELLEVIA_RELEASES and delete it in finally, so the other tests still find the client up to date.
 * Tests run one at a time because they share that folder, the temp folder and the form thread.
 */
using Id56Features.Desktop.Updates;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Id56Features.Desktop.Tests;

/// <summary>The jobs, on the stand-ins that stubs/run starts.</summary>
public class JobTests
{
    /// <summary>
    /// FormDriver finds controls by AccessibleName or Text, so these strings must match MainForm
    /// exactly.
    /// </summary>
    private const string Status = "Estado de la operación", Updates = "Actualizaciones del cliente";
    private static readonly string Vin = Environment.GetEnvironmentVariable("ID56_STUB_VIN")!;
    private static readonly string Releases = Environment.GetEnvironmentVariable("SELLEVIA_RELEASES")!;
    /// <summary>
    /// The status text MainForm shows once the car found over ENET is selected.
    /// </summary>
    private static readonly string CarSelected = "Introduce el código de SELLEVIA para el VIN " + Vin + ".";

    [Fact]
    public void StartFindsNoUpdateAndListsTheCar()
    {
        using var driver = new FormDriver();
        Assert.Equal("El cliente está actualizado.", driver.WaitFor(Updates, "El cliente está actualizado."));
        Assert.Equal(CarSelected, driver.WaitFor(Status, CarSelected));
        AssertListsTheCar(driver);
    }

    [Fact]
    public void StartDownloadsANewerRelease()
    {
        // A file named with version 9.9.9 becomes the newest release the server offers, and its
        // random 16 bytes let the test compare what was downloaded.
        var release = Path.Combine(Releases, "id56features-9.9.9.exe");
        var installer = Guid.NewGuid().ToByteArray();
        File.WriteAllBytes(release, installer);
        try
        {
            using var driver = new FormDriver();
            const string downloaded = "Actualización 9.9.9 descargada. Instala el cliente de SELLEVIA para recibir actualizaciones automáticas.";
            Assert.Equal(downloaded, driver.WaitFor(Updates, downloaded));
            // DownloadAsync names the temp file after the last segment of the download URL, which
            // is the release file name.
            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "id56features-9.9.9.exe")));
        }
        finally
        {
            File.Delete(release);
        }
    }

    [Fact]
    public void SearchOnTheChosenAdapterListsTheCar()
    {
        using var driver = new FormDriver();
        driver.WaitFor(Status, CarSelected);
        driver.Invoke(() =>
        {
            // Chooses the adapter whose list text starts with "enet0 ", so the search runs with an
            // interface index instead of scanning every link-local address.
            var adapters = driver.Find<ComboBox>("Adaptador ENET");
            return adapters.SelectedItem = adapters.Items.Cast<object>()
                .Single(item => adapters.GetItemText(item).StartsWith("enet0 "));
        });
        driver.Click("Buscar vehículo");
        Assert.Equal(CarSelected, driver.WaitFor(Status, CarSelected));
        AssertListsTheCar(driver);
    }

    [Fact]
    public void ValidationShowsTheRefusalOfSellevia()
    {
        using var driver = new FormDriver();
        driver.WaitFor(Status, CarSelected);
        driver.Invoke(() => driver.Find<TextBox>("Código de autorización de SELLEVIA").Text = "ABCD-1234");
        driver.Click("Validar código");
        var refused = "SELLEVIA no autoriza este código para el VIN " + Vin + ".";
        Assert.Equal(refused, driver.WaitFor(Status, refused));
    }

    [Fact]
    public async Task SshCheckFindsTheFilesAndRefusesAWrongPassword()
    {
        // Single asserts that exactly one gateway answers on the link.
        var gateway = (await EnetDiscovery.FindAsync(CancellationToken.None)).Single();
        Assert.True(await SshFeatureOperation.CheckAsync("android-auto", gateway,
            new SshAccess("nbt", "nbt-stand-in"), CancellationToken.None));
        await Assert.ThrowsAsync<SshException>(() => SshFeatureOperation.CheckAsync("android-auto", gateway,
            new SshAccess("nbt", "wrong"), CancellationToken.None));
    }

    [Fact]
    public async Task UpdateFailuresBecomeUpdateExceptions()
    {
        var release = Path.Combine(Releases, "id56features-9.9.8.exe");
        File.WriteAllBytes(release, [1, 2, 3]);
        try
        {
            using var updater = new DesktopUpdater(new Uri("http://127.0.0.1:5080/"));
            var update = (await updater.CheckAsync(CancellationToken.None))!;
            // With the expected hash replaced, the test expects DownloadAsync to reject the file
            // and delete it from the temp folder.
            await Assert.ThrowsAsync<UpdateException>(() => updater.DownloadAsync(update with { Sha256 = new string('0', 64) },
                new Progress<UpdateDownloadProgress>(), CancellationToken.None));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "id56features-9.9.8.exe")));
        }
        finally
        {
            File.Delete(release);
        }

        // A server that does not answer must still surface as an UpdateException through Guard.
        using var unreachable = new DesktopUpdater(new Uri("http://127.0.0.1:9/"));
        await Assert.ThrowsAsync<UpdateException>(() => unreachable.CheckAsync(CancellationToken.None));
    }

    /// <summary>
    /// The test expects no adapter to have index -1, so FindAsync finds no local address and throws
    /// before sending anything.
    /// </summary>
    [Fact]
    public async Task SearchOnAnUnknownAdapterIsRefused() =>
        await Assert.ThrowsAsync<EnetLinkUnavailableException>(() => EnetDiscovery.FindAsync(CancellationToken.None, -1));

    /// <summary>
    /// The car's single row lists the VIN, the ZGW address, the head unit address and the adapter
    /// name, in that order.
    /// </summary>
    private static void AssertListsTheCar(FormDriver driver) =>
        Assert.Equal([Vin, "169.254.199.16", "169.254.199.99", "enet0"], driver.Invoke(() =>
            driver.Find<ListView>("Vehículos detectados por ENET").Items.Cast<ListViewItem>().Single()
                .SubItems.Cast<ListViewItem.ListViewSubItem>().Select(item => item.Text).ToArray()));
}
