/*
 * Turns the job's IoVoltage setting into one supply level and applies it when run. The constructor
 * reads IoVoltage once and sets VccVoltage and VioVoltage to the same value. Run sets pins EX5,
 * EX10, EX9 and EX17 false, calls MBControl with MB_RESET and true, and powers up Vcc before Vio.
 * The other interface members return fixed values.
 */
using System;
using AlgoPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSiuEFx32
{
    /// <summary>
    /// Power up the device
    /// </summary>
    [Serializable]
    public class AlgoEFx32PowerUp : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// The public setters let a caller replace the constructor's choice before Run, so Vcc and
        /// Vio can then differ.
        /// </summary>
        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }
        private readonly VhdlMB3_V03Api _api;
        private SwdSiuEfx32Parameters _parameters;
        
        
        public AlgoEFx32PowerUp(VhdlMB3_V03Api api, SwdSiuEfx32Parameters parameters)
        {
            _api = api;
            // The parameters are read only here, so a later change to IoVoltage does not change
            // voltages already chosen.
            _parameters = parameters;

            // Only V1_8, V2_5 and V3_3 are mapped; for example, V2_5 gives 2.5 on both supplies.
            // Any other level takes the default branch and leaves both at 0.0f, and Run passes
            // those values on unchanged.
            switch (_parameters.IoVoltage)
            {
                case VoltageLevels.V1_8:
                    VccVoltage = 1.8f;
                    VioVoltage = 1.8f;
                    break;
                case VoltageLevels.V2_5:
                    VccVoltage = 2.5f;
                    VioVoltage = 2.5f;
                    break;
                case VoltageLevels.V3_3:
                    VccVoltage = 3.3f;
                    VioVoltage = 3.3f;
                    break;
                default:
                    break;
            }
        }

        public void Run()
        {
            _api.SetPin("EX5", false);
            _api.SetPin("EX10", false);
            _api.SetPin("EX9", false);
            _api.SetPin("EX17", false);

            // MB_RESET is issued before either supply is raised.
            _api.MBControl(MBControlE.MB_RESET, true);
            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional { get { return false; } }

        private bool _enabled = true;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Power Up"; }
        }

        /// <summary>
        /// Reports true, while the power-down and ID check steps report false.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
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
