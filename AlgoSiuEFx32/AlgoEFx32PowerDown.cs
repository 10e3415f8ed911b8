/*
 * Powers the device down through the shared VhdlMB3_V03Api when run: it sets pin EX10 false, calls
 * MBControl with MB_RESET and false, then powers down Vcc and then Vio. The other IRun and
 * IOperation members return fixed answers: validation passes, Test returns false, and the data and
 * string exchange methods return null.
 */
using System;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSiuEFx32
{
    /// <summary>
    /// Power down the device
    /// </summary>
    [Serializable]
    public class AlgoEFx32PowerDown : IRun, IOperation
    {
        private readonly VhdlMB3_V03Api _api;

        public AlgoEFx32PowerDown(VhdlMB3_V03Api api)
        {
            _api = api;
            // Enabled starts true, so a new step stays active until a caller clears it.
            this._enabled = true;
        }

        public void Run()
        {
            // Vcc is powered down before Vio, the reverse of the power-up step, which raises Vcc
            // first.
            _api.SetPin("EX10", false);
            _api.MBControl(MBControlE.MB_RESET, false);
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }

        private bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Power Down"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        public Boolean RunSerial { get { return false; } }

        public virtual Boolean Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }

        public byte[] PutData(byte[] dat) { return null; }

        public string Get(string msg) { return null; }

        public string Put(string cmd) { return null; }
    }
}
