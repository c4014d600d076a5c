// The application's part, on the emulated cameras of stubs/Basler.Pylon: register and configure each
// camera, report its settings, save one frame as SERIAL.png, then run three rounds of live capture.
using System.Drawing.Imaging;
using BaslerManager.Controller;
using BaslerManager.Enums;
using BaslerManager.Services;
using IDEA.Vision.Camera;
using IDEA.Vision.Camera.Interfaces;
using Serilog;

// With no serial numbers the program prints usage and ends with exit code 1 before it creates a
// logger or a service, so nothing has to be disposed on this path.
if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project examples/BaslerManager.Example -- SERIAL...");
    Console.WriteLine("The default emulated cameras are 40000001 (USB) and 20000001 (GigE).");
    return 1;
}

Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

const int Rounds = 3;
var baslerService = new BaslerService();
ICameraService service = baslerService;
var round = 0;
// The count starts at Rounds, and the live-capture handler signals once per reported round, so the
// bounded wait after StartLiveCapture returns true as soon as the third round has been printed.
using var roundsDone = new CountdownEvent(Rounds);
service.OnConnected += serialNumber => Console.WriteLine($"{serialNumber}: connected");
service.OnDisconnected += serialNumber => Console.WriteLine($"{serialNumber}: disconnected");
service.OnConnectionLost += serialNumber => Console.WriteLine($"{serialNumber}: connection lost");
service.OnImageGrabError += (serialNumber, details) => Console.WriteLine($"{serialNumber}: grab error: {details}");
// Interlocked.Increment numbers each delivery atomically, since the service may raise this event
// on another thread. Deliveries past the third are still counted but neither printed nor
// signalled, because Signal on a CountdownEvent already at zero throws InvalidOperationException.
service.OnBitmapCollectionUpdated += sets =>
{
    var current = Interlocked.Increment(ref round);
    if (current <= Rounds)
    {
        Console.WriteLine($"Round {current}: " + string.Join(", ", sets.Select(set => $"{set.SerialNumber} {set.Bitmap.Width} x {set.Bitmap.Height}")));
        roundsDone.Signal();
    }

    // The handler disposes every round's bitmaps itself, including rounds past the third, once
    // their sizes have been printed.
    foreach (var set in sets)
        set.Bitmap.Dispose();
};

var configured = new List<string>();
foreach (var serialNumber in args)
{
    // Any exception in registration, configuration, the cast, the lookup or the single capture is
    // reported with its message. That camera is then left out of configured, so live capture runs
    // only on cameras that passed every step.
    try
    {
        service.RegisterCamera(serialNumber);
        service.ConfigureCamera(serialNumber, new ExampleProperties());
        // First throws if no camera in CameraCollection has this serial number, and the cast
        // throws if it is not a BaslerController. Both land in the catch below.
        var camera = (BaslerController)baslerService.CameraCollection.First(c => c.SerialNumber == serialNumber);
        Console.WriteLine($"{serialNumber}: {camera.Name}, {camera.DeviceType}, exposure {camera.Exposure} us, gain {camera.Gain}, " +
                          $"pixel type {camera.PixelType}, {camera.Width} x {camera.Height}, temperature {camera.Temperature} °C");

        // The using declaration disposes the bitmap at the end of this loop iteration, after it
        // has been saved.
        using var bitmap = service.Capture(serialNumber, 1000);
        bitmap.Save($"{serialNumber}.png", ImageFormat.Png);
        Console.WriteLine($"{serialNumber}: saved {serialNumber}.png");
        configured.Add(serialNumber);
    }
    catch (Exception e)
    {
        Console.WriteLine($"{serialNumber}: {e.Message}");
    }
}

// Live capture runs only if at least one camera passed. The wait is capped at 10 s so that missing
// rounds cannot hang the program, and StopLiveCapture runs whether or not three rounds arrived.
if (configured.Count > 0)
{
    service.StartLiveCapture(configured);
    if (!roundsDone.Wait(TimeSpan.FromSeconds(10)))
        Console.WriteLine("Live capture did not complete three rounds within 10 s.");
    service.StopLiveCapture(configured);
}

// The concrete service is disposed, because ICameraService declares no Dispose.
baslerService.Dispose();
return 0;

/// <summary>The settings the example gives every camera: a 320 x 240 region, mirrored in X.</summary>
internal class ExampleProperties : ICameraProperties
{
    public double Exposure => 8000;
    public double Gain => 2;
    public double GainRed => 1.2;
    public double GainGreen => 1;
    public double GainBlue => 1.5;
    public double Gamma => 1;
    public int? PixelType => (int)BaslerPixelType.BayerRG8;
    public bool FlipX => true;
    public bool FlipY => false;
    public int BinningX => 1;
    public int BinningY => 1;
    /// <summary>
    /// 320 and OffsetX 16 are multiples of 4, the GigE emulated camera's Width and OffsetX
    /// increment (the USB one uses 2). 16 + 320 = 336 and 8 + 240 = 248 stay within both sensors
    /// (640 x 480 and 800 x 600).
    /// </summary>
    public int? Width => 320;
    public int? Height => 240;
    public int? OffsetX => 16;
    public int? OffsetY => 8;
    public BalanceWhiteAuto BalanceWhiteAuto => BalanceWhiteAuto.Off;
}
