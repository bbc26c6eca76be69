using System.Collections.Concurrent;

namespace Id56Features.Desktop.Tests;

/// <summary>
/// Runs MainForm, as Program creates it, with Application.Run on an STA thread. All forms share one
/// thread, because Mono posts every await's continuation to the first thread that ran a form.
/// </summary>
internal sealed class FormDriver : IDisposable
{
    private static readonly BlockingCollection<FormDriver> Pending = new();
    private readonly ManualResetEventSlim _shown = new(), _closed = new();
    private MainForm _form = null!;

    static FormDriver()
    {
        var thread = new Thread(() =>
        {
            foreach (var driver in Pending.GetConsumingEnumerable())
            {
                driver._form = Program.CreateMainForm();
                driver._form.Shown += (_, _) => driver._shown.Set();
                Application.Run(driver._form);
                driver._closed.Set();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public FormDriver()
    {
        Pending.Add(this);
        Assert.True(_shown.Wait(TimeSpan.FromSeconds(30)), "MainForm did not open.");
    }

    public T Find<T>(string name) where T : Control => Invoke(() => Controls(_form).OfType<T>()
        .Single(control => control.AccessibleName == name || control.Text == name));

    public T Invoke<T>(Func<T> action) => (T)_form.Invoke(action);

    public void Click(string button) => Invoke(() =>
    {
        Find<Button>(button).PerformClick();
        return true;
    });

    /// <summary>Waits up to 30 seconds for the label to read <paramref name="expected"/>, and returns
    /// its text.</summary>
    public string WaitFor(string label, string expected)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        string text;
        while ((text = Invoke(() => Find<Label>(label).Text)) != expected && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        return text;
    }

    public void Dispose()
    {
        Invoke(() =>
        {
            _form.Close();
            return true;
        });
        _closed.Wait();
    }

    private static IEnumerable<Control> Controls(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => Controls(child).Prepend(child));
}
