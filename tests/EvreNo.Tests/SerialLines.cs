using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace EvreNo
{
    /// <summary>
    /// Two virtual serial lines made by socat, each with the stand-in device (slave 1) on one end.
    /// The driver opens the other end: PortName, or SecondPortName.
    /// </summary>
    public class SerialLines : IDisposable
    {
        public const byte SlaveAddress = 1;

        private readonly Process[] _socats = new Process[2];
        private readonly ModbusDevice[] _devices = new ModbusDevice[2];

        public string PortName { get; private set; }
        public string SecondPortName { get; private set; }

        public SerialLines()
        {
            PortName = StartLine(0);
            SecondPortName = StartLine(1);
        }

        private string StartLine(int index)
        {
            var link = Path.Combine(Path.GetTempPath(), "ttyEvreNoTest-" + Guid.NewGuid().ToString("N"));
            _socats[index] = Process.Start("socat", "pty,raw,echo=0,link=" + link + "-driver"
                                                    + " pty,raw,echo=0,link=" + link + "-device");
            // Bounded wait for socat to make both links.
            for (int i = 0; i < 200 && !(File.Exists(link + "-driver") && File.Exists(link + "-device")); i++)
                Thread.Sleep(50);
            _devices[index] = new ModbusDevice(link + "-device", SlaveAddress);
            _devices[index].Start();
            return link + "-driver";
        }

        public void Dispose()
        {
            for (int i = 0; i < 2; i++)
            {
                _devices[i]?.Stop();
                _socats[i]?.Kill();
                _socats[i]?.WaitForExit();
            }
        }
    }
}
