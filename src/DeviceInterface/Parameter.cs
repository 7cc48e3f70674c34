using System;
using System.ComponentModel;

namespace JalviRel.DeviceInterface
{
    /// <summary>
    /// A value that the device controls, such as a current, with its units, its limits and a set
    /// point. A new set point is validated, then stored and announced; the device marks it as
    /// reached once it has been applied.
    /// </summary>
    public class Parameter
    {
        #region Member Variables

        private String m_sName;
        private String m_sUnits;
        private double m_nMinimum;
        private double m_nMaximum;
        private double m_nSetPoint;
        private bool m_bIsAtSetPoint;

        #endregion
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public Parameter(String name, String units, double minimum, double maximum)
        {
            m_sName = name;
            m_sUnits = units;
            m_nMinimum = minimum;
            m_nMaximum = maximum;
        }

        #endregion
        #region Properties

        /// <summary>
        /// The name of the parameter
        /// </summary>
        public String Name
        {
            get { return m_sName; }
        }

        /// <summary>
        /// The units of the set point
        /// </summary>
        public String Units
        {
            get { return m_sUnits; }
        }

        /// <summary>
        /// True once the device has reached the last set point.
        /// </summary>
        public bool IsAtSetPoint
        {
            get { return m_bIsAtSetPoint; }
        }

        /// <summary>
        /// The wanted value. A value outside the limits, or one that a ValidatingSetPoint handler
        /// cancels, throws ArgumentException and leaves the set point as it was.
        /// </summary>
        public double SetPoint
        {
            get { return m_nSetPoint; }
            set
            {
                ValidatingSetPointEventArgs args = new ValidatingSetPointEventArgs(value);
                args.Cancel = (value < m_nMinimum || value > m_nMaximum);
                if (!args.Cancel && ValidatingSetPoint != null)
                {
                    ValidatingSetPoint(this, args);
                }
                if (args.Cancel)
                {
                    throw new ArgumentException("This value is not valid for this parameter", "SetPoint");
                }

                m_nSetPoint = value;
                m_bIsAtSetPoint = false;
                if (SetPointChanged != null)
                {
                    SetPointChanged(this, EventArgs.Empty);
                }
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Marks the parameter as at its set point.
        /// </summary>
        public void SetPointHasNowBeenReached()
        {
            m_bIsAtSetPoint = true;
        }

        #endregion
        #region Events

        /// <summary>
        /// Occurs before a new set point is stored; a handler may cancel it.
        /// </summary>
        public event EventHandler<ValidatingSetPointEventArgs> ValidatingSetPoint;

        /// <summary>
        /// Occurs after a new set point has been stored.
        /// </summary>
        public event EventHandler SetPointChanged;

        /// <summary>
        /// The data of ValidatingSetPoint: the new value. Setting Cancel rejects it.
        /// </summary>
        public class ValidatingSetPointEventArgs : CancelEventArgs
        {
            private double m_nValue;

            /// <summary>
            /// Constructor
            /// </summary>
            public ValidatingSetPointEventArgs(double value)
            {
                m_nValue = value;
            }

            /// <summary>
            /// The new set point
            /// </summary>
            public double Value
            {
                get { return m_nValue; }
            }
        }

        #endregion
    }
}
