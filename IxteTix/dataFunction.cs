/*
 * Models one configurable device parameter and converts between its raw stored integer and the
 * text a user sees and edits. A parameter is backed by registers read and written through the
 * shared static DataTAC object or, when its register is 0, by an internal value keyed by its name
 * text ID. Reading masks the raw value with BIT_MASK, computes offset + raw * SCALE_FACTOR and
 * formats it with the unit's decimals. Editing runs CorrectEditingValue, then UpdateEditedValue
 * (parse, clamp), then UpdateValueFromEditing, which writes and records each register in a static
 * modified map; WriteDoneEvent and ReadDoneEvent move that map on until MODIFIED becomes 3.
 * DATA_TAC must be assigned before any member that evaluates expressions or touches values,
 * including the REGISTER and NAME_TEXT setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IxteTix.Properties;
using System.Text.RegularExpressions;
using System.Threading;
using DataTACLib;
using System.IO.Ports;

namespace IxteTix
{
    /// <summary>
    /// Each instance holds one parameter's settings. The data source, unit table, list conditions
    /// and modified-state tracking are static and shared by every instance.
    /// </summary>
    public class dataFunction
    {
        /// <summary>
        /// The type selects which branch the read, edit and print methods take. SECTION and
        /// COLUMN_HEADER are the only types for which the NAME_TEXT setter never creates an
        /// internal value.
        /// </summary>
        public enum PARAMETER_TYPE
        {
            UNDEFINED,
            VALUE,
            DISCRETE,
            DISCRETE_TOGGLE,
            DISCRETE_LIST,
            DISCRETE_BUTTONS,
            DISCRETE_LED,
            AUTORESET,
            IP,
            TEXT,
            SECTION,
            SN,
            HOUR,
            MINUTE,
            DAY,
            MONTH,
            COLUMN_HEADER
        }

        /// <summary>
        /// 0 means the parameter is not register-backed, so GetValue reads the internal value named
        /// by m_sNameTextID instead.
        /// </summary>
        protected ushort m_nRegister = 0;
        /// <summary>
        /// Raw integer in register units, set by UpdateEditedValue after inverse scaling and
        /// clamping, and written out by UpdateValueFromEditing.
        /// </summary>
        protected int m_nEditingValue = 0;
        /// <summary>
        /// Number of registers. 2 makes numeric reads and writes span two registers. For TEXT it is
        /// the register count, holding two characters each, and TEXT below 2 is kept as an internal
        /// value.
        /// </summary>
        protected ushort m_nLength = 1;
        /// <summary>
        /// Expression evaluated as a boolean by IsReadOnly; empty means editable.
        /// </summary>
        protected string m_sReadOnly = "";
        protected string m_sValidation = "1";
        /// <summary>
        /// Expression that must evaluate to 1 for IsParameterVisible to be true; empty means always
        /// shown.
        /// </summary>
        protected string m_sConditionToShow = "";
        protected string m_sNameTextID = "";
        protected string m_sDescriptionTextID = "";
        protected string m_sSection = "";
        protected DataTAC.VALUE_TYPE m_valueType = DataTAC.VALUE_TYPE.RAW;
        /// <summary>
        /// List in the form "TEXT_ID=value;TEXT_ID=value", parsed by GetDiscreteValues.
        /// </summary>
        protected string m_sDiscreteValues = "";
        /// <summary>
        /// A limit is either "#" followed by an internal value name or register number, or an
        /// expression converted to raw units.
        /// </summary>
        protected string m_sMinValue = "";
        protected string m_sMaxValue = "";
        protected string m_sSetValue = "";
        /// <summary>
        /// -1 means no mask. Otherwise the mask is applied to the raw value before scaling on read
        /// and after inverse scaling on edit.
        /// </summary>
        protected int m_nBitMask = -1;
        /// <summary>
        /// Edited text for TEXT and IP parameters, written by UpdateValueFromEditing.
        /// </summary>
        protected string m_sValueText = "";
        /// <summary>
        /// Kept as an expression string and evaluated on every SCALE_FACTOR read, so it can depend
        /// on current values.
        /// </summary>
        protected string m_sScaleFactor = "1";
        protected double m_dOffset = 0;
        /// <summary>
        /// Registers written but not yet confirmed by read-back: 0 after the write is issued, 1
        /// once WriteDoneEvent reports it written.
        /// </summary>
        private static Dictionary<ushort, int> m_mapModified = new Dictionary<ushort, int>();
        /// <summary>
        /// 1 after a register write, 5 after an internal value write, 3 once every tracked register
        /// has been read back. Setting MODIFIED to 0 also clears the map.
        /// </summary>
        private static short m_nModified = 0;
        protected short m_nColumnIndex = -1;
        protected short m_nWidthPrecent = 0;
        protected short m_nLeftMarginPrecent = 0;
        private static DataTAC m_dataTAC = null;
        protected string m_sTextAppend = "";
        protected short m_nVisible = 1;
        /// <summary>
        /// Previous number and text, compared by ValueChanged.
        /// </summary>
        protected string m_sValPrev = "";
        protected double m_dValPrev = 0;
        /// <summary>
        /// Either a unit text ID or "#" followed by a key of m_mapUnits, which selects a unit entry
        /// by condition.
        /// </summary>
        protected string m_sValueTypeText = "";
        /// <summary>
        /// Index into m_arListConditions; a negative value means no list condition applies.
        /// </summary>
        protected short m_nIndexList = -1;
        private static List<string> m_arListConditions = null;
        protected PARAMETER_TYPE m_type = PARAMETER_TYPE.UNDEFINED;
        /// <summary>
        /// Unit ID to its candidate entries, tried in the order AddUnit added them.
        /// </summary>
        private static Dictionary<string, List<DataUnit>> m_mapUnits = new Dictionary<string, List<DataUnit>>();

        /// <summary>
        /// One candidate unit. Condition picks it, Decimal sets the printed decimals, and
        /// ScaleFactorUnit is an expression multiplied into SCALE_FACTOR.
        /// </summary>
        public class DataUnit
        {
            public string UnitText { get; set; }
            public string Condition { get; set; }
            public short Decimal { get; set; }
            private string m_sScaleFactorUnit = "1";
            public string ScaleFactorUnit
            {
                get { return m_sScaleFactorUnit; }
                // Empty becomes "1", so an entry without a factor leaves the scale unchanged.
                set { if (value == "") value = "1"; m_sScaleFactorUnit = value; }
            }
        }

        public dataFunction()
        { }

        public void SetPreviousValue( double dValPrev, string sValPrev )
        {
            m_dValPrev = dValPrev;
            m_sValPrev = sValPrev;
        }

        /// <summary>
        /// A zero value whose text is "" on one side and "00" on the other counts as unchanged,
        /// since GetValue formats a numeric zero as "00". Any other difference in number or text
        /// counts as a change.
        /// </summary>
        public bool ValueChanged( double dVal, string sVal)
        {
            if (dVal == m_dValPrev && dVal == 0 && ( (sVal == "" && m_sValPrev == "00") || (sVal == "00" && m_sValPrev == "") ) )
                return false;
            return ( dVal != m_dValPrev || sVal != m_sValPrev );
        }

        /// <summary>
        /// Assigns the fields directly instead of going through NAME_TEXT, so no internal value is
        /// created here.
        /// </summary>
        public dataFunction( PARAMETER_TYPE parameterType, string sNameTextID, string sDescriptionTextID )
        {
            TYPE = parameterType;
            m_sNameTextID = sNameTextID;
            m_sDescriptionTextID = sDescriptionTextID;
        }

        /// <summary>
        /// Both conditions must pass. An INDEX_LIST that is negative, past the end of the list, or
        /// pointing at an empty entry counts as having no list condition.
        /// </summary>
        public bool IsParameterVisible()
        {
            return (m_sConditionToShow == "" || m_dataTAC.ComputeExpression(m_sConditionToShow, true) == 1) &&
                ( INDEX_LIST < 0 || INDEX_LIST >= m_arListConditions.Count ||
                  m_arListConditions[INDEX_LIST] == "" || m_dataTAC.ComputeExpression(m_arListConditions[INDEX_LIST], true) == 1 ) ;
        }

        public bool IsUserVisible()
        {
            return m_nVisible != 0;
        }

        public void SetUserVisible( bool bVisible )
        {
            m_nVisible = (short)(bVisible ? 1 : 0);
        }

        /// <summary>
        /// Static pass-through to the shared DataTAC evaluator, used by unit lookups and
        /// SCALE_FACTOR.
        /// </summary>
        public static double ComputeExpression( string sExpression, bool bBoolean = false, double dUnitScale = 0.0, DataTAC.VALUE_TYPE valueType = DataTAC.VALUE_TYPE.RAW )
        {
            return m_dataTAC.ComputeExpression(sExpression, bBoolean, dUnitScale, valueType);
        }

        /// <summary>
        /// Only a non-empty expression that evaluates to 1 makes the parameter read-only.
        /// </summary>
        public bool IsReadOnly()
        {
            return m_sReadOnly != "" && m_dataTAC.ComputeExpression(m_sReadOnly, true) == 1;
        }

        /// <summary>
        /// Builds the text/value pairs shown for discrete choices. The COM port parameter lists the
        /// machine's serial ports, taking the number from the fourth character on, so "COM3" gives
        /// 3.
        /// </summary>
        public List<KeyValuePair<string, int>> GetDiscreteValues()
        {
            List<KeyValuePair<string, int>> textDiscreteValues = new List<KeyValuePair<string, int>>();
            if (m_sNameTextID == "APP_S_COM_PORT")
            {
                string[] portNames = SerialPort.GetPortNames();
                foreach (string sPort in portNames)
                    textDiscreteValues.Add(new KeyValuePair<string, int>(sPort, Convert.ToInt32( sPort.Substring(3) ) ) );
            }
            else
            {
                // Entries without exactly one "=" are skipped. For example, "OFF=0;ON=1" gives the
                // translated "OFF" with 0 and "ON" with 1, and a value that is not an integer
                // makes Convert.ToInt32 throw.
                string[] sDiscreteValuesList = m_sDiscreteValues.Split(';');
                foreach (string sDiscreteValue in sDiscreteValuesList)
                {
                    string[] sTextAndValue = sDiscreteValue.Split('=');
                    if (sTextAndValue.Length == 2)
                        textDiscreteValues.Add(new KeyValuePair<string, int>(GetTextTranslated(sTextAndValue[0].Trim()), Convert.ToInt32(sTextAndValue[1].Trim())));
                }
            }
            return textDiscreteValues;
        }

        /// <summary>
        /// Returns display text. Single-register TEXT returns the internal string as is, IP reads
        /// four consecutive registers, TEXT and SN return the read string, and everything else is
        /// formatted with the unit's decimals.
        /// </summary>
        public string GetValue()
        {
            double dValue = 0;
            string sValue = "";
            if (m_type == PARAMETER_TYPE.TEXT && m_nLength < 2) return m_dataTAC.GetInternalValue(m_sNameTextID);
            else if (m_type == PARAMETER_TYPE.IP)
            {
               int[] arValues = new int[4]; 
               for( short i = 0; i < arValues.Length; i++ )
                   m_dataTAC.GetRegisterValue(ref arValues[i],(ushort)( m_nRegister + i), m_nLength == 2);
               return String.Format("{0}.{1}.{2}.{3}", arValues[0], arValues[1], arValues[2], arValues[3] );
            }
            
            // The success result is not checked here, so a failed read formats as 0.
            GetValue( ref dValue, ref sValue);
            if (m_type == PARAMETER_TYPE.TEXT && m_nLength >= 2 || m_type == PARAMETER_TYPE.SN) return sValue;
            return GetFormattedDecimalValue(dValue);
        }

        /// <summary>
        /// Fills the scaled number and its two-digit text, and returns false only when a register
        /// read fails.
        /// </summary>
        public bool GetValue( ref double dValue, ref string sValue )
        {
            sValue = "";
            // An internal value is itself evaluated as an expression. It is treated as boolean
            // when it contains "=", ">" or "<" after its first character, and then masked and
            // scaled like a register value.
            if (m_nRegister == 0 && m_sNameTextID != "" && m_dataTAC.IsInternalValue(m_sNameTextID) && TYPE != PARAMETER_TYPE.TEXT)
            {
                dValue = m_dataTAC.ComputeExpression(m_dataTAC.GetInternalValue(m_sNameTextID), m_dataTAC.GetInternalValue(m_sNameTextID).IndexOf('=') > 0 ||
                                                                                                                  m_dataTAC.GetInternalValue(m_sNameTextID).IndexOf('>') > 0 ||
                                                                                                                  m_dataTAC.GetInternalValue(m_sNameTextID).IndexOf('<') > 0,
                                                                                                                  GetScaleFactorUnit(""), ValueType );
                if( m_nBitMask >= 0 )
                  dValue = (int)dValue & m_nBitMask;
                dValue = m_dOffset + dValue * SCALE_FACTOR;
            }
            else if (TYPE == PARAMETER_TYPE.SN )
                sValue = m_dataTAC.m_zalleTo.GetSerialNumberFromRegisters();
            else
            {
                // Multi-register TEXT reads the string and leaves dValue at 0.
                if (TYPE == PARAMETER_TYPE.TEXT && m_nLength >= 2 && !m_dataTAC.GetRegisterText(ref sValue, m_nRegister, m_nLength))
                    return false;
                if (TYPE != PARAMETER_TYPE.TEXT)
                {
                    int value = 0;
                    // Raw value from one register, or from two when LENGTH is 2. Masked, then
                    // offset + raw * scale; for example offset 0, scale 0.1 and raw 235 give 23.5.
                    if (!m_dataTAC.GetRegisterValue(ref value, m_nRegister, m_nLength == 2))
                        return false;
                    if( m_nBitMask >= 0)
                        value &= m_nBitMask;
                    dValue = m_dOffset + value * SCALE_FACTOR;
                }
           }
            // HOUR and DAY drop the fraction. MINUTE and MONTH keep the remainder modulo 100, so
            // 1245 gives 45.
            if (TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.DAY)
                dValue = Math.Truncate(dValue);
            else if (TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.MONTH)
                dValue = dValue % 100;
            // Two-digit text for numeric types, such as 5 giving "05". This is what ValueChanged
            // compares.
            if (TYPE != PARAMETER_TYPE.SN && TYPE != PARAMETER_TYPE.TEXT && TYPE != PARAMETER_TYPE.IP)
               sValue = String.Format("{0:00}", dValue );
            return true;
        }

        /// <summary>
        /// Evaluates SET_VALUE the same way as an internal value in GetValue, then masks and scales
        /// it.
        /// </summary>
        public string GetValueSet()
        {
            double dSetValue = m_dataTAC.ComputeExpression(SET_VALUE, SET_VALUE.IndexOf('=') > 0 ||
                                                                                      SET_VALUE.IndexOf('>') > 0 ||
                                                                                      SET_VALUE.IndexOf('<') > 0, 
                                                                                      GetScaleFactorUnit(""), ValueType);
            if( m_nBitMask >= 0)
                dSetValue = (int)dSetValue & m_nBitMask;
            dSetValue = m_dOffset + dSetValue * SCALE_FACTOR;
            // Values whose remainder modulo 10 is positive are padded to two digits, so 7 gives
            // "07". Others use plain formatting, so 20 gives "20" and 0 gives "0".
            return dSetValue % 10 > 0 ? String.Format("{0:00}", dSetValue) : String.Format("{0}", dSetValue);
        }

        /// <summary>
        /// bMinOrMax true reads the maximum, false the minimum. The result defaults to
        /// Int32.MaxValue or Int32.MinValue and is in raw units. Returns false when the limit is
        /// empty or its register read fails.
        /// </summary>
        public bool GetLimitValue(ref int nLimitValue, bool bMinOrMax)
        {
            nLimitValue = bMinOrMax ? Int32.MaxValue : Int32.MinValue;
            string sMinOrMaxValue = bMinOrMax? m_sMaxValue : m_sMinValue;
            if (sMinOrMaxValue.Trim().IndexOf("#") == 0)
            {
                // After "#", an internal value name wins over a register number.
                if (m_dataTAC.IsInternalValue(sMinOrMaxValue.Substring(1)))
                    nLimitValue = Convert.ToInt32(m_dataTAC.GetInternalValue(sMinOrMaxValue.Substring(1)));
                else
                    return m_dataTAC.GetRegisterValue(ref nLimitValue, Convert.ToUInt16(sMinOrMaxValue.Substring(1)), m_nLength == 2);
            }
            else if( sMinOrMaxValue != "" )
                nLimitValue = ConvertExpressionToDataValue(sMinOrMaxValue, true);
            else
                return false;
            return true;
        }

        /// <summary>
        /// Pushes the edited value to its store. Internal values get the decimal text of
        /// EDITING_VALUE, with the AUTORESET flag passed along. Register-backed values write
        /// EDITING_VALUE and are tracked until read back.
        /// </summary>
        public void UpdateValueFromEditing()
        {
            if (TYPE == PARAMETER_TYPE.VALUE || TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.DAY || TYPE == PARAMETER_TYPE.MONTH ||
                TYPE == PARAMETER_TYPE.DISCRETE || TYPE == PARAMETER_TYPE.DISCRETE_LIST || TYPE == PARAMETER_TYPE.DISCRETE_TOGGLE || TYPE == PARAMETER_TYPE.DISCRETE_BUTTONS || TYPE == PARAMETER_TYPE.AUTORESET )
            {
                if (m_dataTAC.IsInternalValue(m_sNameTextID))
                    m_dataTAC.SetInternalValue(m_sNameTextID, String.Format("{0}", EDITING_VALUE), TYPE == PARAMETER_TYPE.AUTORESET );
                else
                {
                    m_dataTAC.WriteValueToCB(EDITING_VALUE, REGISTER, m_nLength == 2);
                    if (!m_mapModified.ContainsKey(REGISTER))
                        m_mapModified.Add(REGISTER, 0);
                }
                 // 5 marks an internal value change and 1 a pending register write; see
                 // ReadDoneEvent for how 3 is reached.
                 m_nModified = (short)( m_dataTAC.IsInternalValue(m_sNameTextID) ? 5 : 1 ); 
            }
            else if (TYPE == PARAMETER_TYPE.IP)
            {
                // The address must split into exactly four parts on "."; each part goes to its own
                // register.
                char cDecimalSeparator = '.';
                string[] sValueSplited = m_sValueText.Split(cDecimalSeparator);
                UInt16[] ar16Values = new UInt16[4];
                bool bCorrectSplit = sValueSplited.Length == 4;
                for (short i = 0; bCorrectSplit && i < sValueSplited.Length; i++)
                {
                    try
                    {
                        // A part that is not a number, or is above 65535, makes the address wrong
                        ar16Values[i] = Convert.ToUInt16(sValueSplited[i]);
                    }
                    catch (System.FormatException)
                    {
                        bCorrectSplit = false;
                    }
                    catch (System.OverflowException)
                    {
                        bCorrectSplit = false;
                    }
                }
                for (short i = 0; bCorrectSplit && i < ar16Values.Length; i++)
                {
                    // Each part is written as a single register value, whatever LENGTH says.
                    m_dataTAC.WriteValueToCB(ar16Values[i], (UInt16)(REGISTER + i), false);
                    if (!m_mapModified.ContainsKey((UInt16)(REGISTER + i)))
                        m_mapModified.Add((UInt16)(REGISTER + i), 0);
                }
                // A wrong address writes nothing and leaves the modified state as it was
                if (bCorrectSplit)
                    m_nModified = (short)( m_dataTAC.IsInternalValue(m_sNameTextID) ? 5 : 1 ); 
            }
            else if (TYPE == PARAMETER_TYPE.TEXT && REGISTER <= 0 && m_dataTAC.IsInternalValue(m_sNameTextID))
                m_dataTAC.SetInternalValue(m_sNameTextID, String.Format("{0}", m_sValueText ), false);
            else if( TYPE == PARAMETER_TYPE.TEXT )
            {
                // Packs two characters per register, high byte first, up to 2 * LENGTH characters.
                // For example, "AB" becomes ('A' << 8) + 'B' = 0x4142, and an odd final character
                // gets a zero low byte.
                for (short i = 0; i < m_sValueText.Length && i < 2 * m_nLength; i += 2)
                {
                    // Each character is cast to byte, so only its low 8 bits are kept.
                    int nCharValue1 = (byte)m_sValueText[i] << 8;
                    int nCharValue2 = i + 1 < m_sValueText.Length ? (byte)m_sValueText[i + 1] : 0;
                    int nCharValue = nCharValue1 + nCharValue2;
                    m_dataTAC.WriteValueToCB(nCharValue, (UInt16)(REGISTER + i / 2), false);
                    if (!m_mapModified.ContainsKey((UInt16)(REGISTER + i / 2)) )
                        m_mapModified.Add((UInt16)(REGISTER + i / 2), 0);
                }
                // zero char for the rests
                for (short i = (short)(m_sValueText.Length / 2 + m_sValueText.Length % 2); i < m_nLength; i++)
                {
                    m_dataTAC.WriteValueToCB(0, (UInt16)(REGISTER + i), false);
                    if (!m_mapModified.ContainsKey((UInt16)(REGISTER + i)))
                        m_mapModified.Add((UInt16)(REGISTER + i), 0);
                }
                m_nModified = (short)( m_dataTAC.IsInternalValue(m_sNameTextID) ? 5 : 1 ); 
            }
        }

        /// <summary>
        /// Writes an already raw value with no scaling, masking or limit check, and tracks the
        /// register like an edit.
        /// </summary>
        public void WriteValue( int nValue )
        {
            m_dataTAC.WriteValueToCB(nValue, REGISTER, m_nLength == 2 );
            m_nModified = 1;
            if( !m_mapModified.ContainsKey( REGISTER ) )
                m_mapModified.Add( REGISTER, 0 );         
        }

        /// <summary>
        /// Filters keystroke text for VALUE and IP only. It cuts to a maximum length first and then
        /// strips disallowed characters, so the result can be shorter than the maximum.
        /// </summary>
        public string CorrectEditingValue(string sEditingValue)
        {
            if (m_type != PARAMETER_TYPE.VALUE && m_type != PARAMETER_TYPE.IP)
                return sEditingValue;
            string sNoExpectedCharPatern ="[^0-9]";
            // Numbers use the current culture's separator, while IP addresses always use ".".
            char cDecimalSeparator = m_type == PARAMETER_TYPE.VALUE ? Convert.ToChar(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator) : '.';
            // Default for VALUE types not listed below: up to 6 characters, digits only.
            Int16 nMaxLenght = 6;
            if (m_type == PARAMETER_TYPE.VALUE)
            {
                if (ValueType == DataTAC.VALUE_TYPE.SIGNED_FLOAT || ValueType == DataTAC.VALUE_TYPE.FLOAT)
                {
                    // Floats allow 4 characters, digits and the separator, plus "-" when signed.
                    nMaxLenght = 4;
                    sNoExpectedCharPatern = string.Format("[^0-9{0}]", cDecimalSeparator);
                    if (ValueType == DataTAC.VALUE_TYPE.SIGNED_FLOAT)
                        sNoExpectedCharPatern = string.Format("[^0-9{0}-]", cDecimalSeparator);
                    string[] sSplitDecimalSeparator = sEditingValue.Split(cDecimalSeparator);
                    // Keeps only the first two parts, so "1.2.3" becomes "1.2".
                    if (sSplitDecimalSeparator.Length > 2)
                        sEditingValue = string.Format("{0}{1}{2}", sSplitDecimalSeparator[0], cDecimalSeparator, sSplitDecimalSeparator[1]);
                }
                else if (ValueType == DataTAC.VALUE_TYPE.DIGITS || ValueType == DataTAC.VALUE_TYPE.SIGNED_DIGITS || ValueType == DataTAC.VALUE_TYPE.PROCENT)
                {
                    // Digit and percent types allow 3 characters, plus "-" for SIGNED_DIGITS.
                    nMaxLenght = 3;
                    if (ValueType == DataTAC.VALUE_TYPE.SIGNED_DIGITS)
                        sNoExpectedCharPatern = "[^0-9-]";
                }
            }
            else if (m_type == PARAMETER_TYPE.IP)
            {
                nMaxLenght = 15;
                sNoExpectedCharPatern = string.Format("[^0-9{0}]", cDecimalSeparator);
            }
            if (sEditingValue.Length > nMaxLenght)
                sEditingValue = sEditingValue.Substring(0, nMaxLenght);
            sEditingValue = Regex.Replace(sEditingValue, sNoExpectedCharPatern, "");
            return sEditingValue;
        }

        /// <summary>
        /// Parses finished edit text. Numeric types go to EDITING_VALUE clamped to the limits;
        /// every other type only stores the text in VALUE_TEXT.
        /// </summary>
        public void UpdateEditedValue(string sEditedValue)
        {
            char cDecimalSeparator = m_type == PARAMETER_TYPE.VALUE ? Convert.ToChar(Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator) : '.';
            if (TYPE != PARAMETER_TYPE.TEXT)
            {
                // A leading separator gets a 0 before it, e.g. ".5" becomes "0.5" (an IP address
                // loses it), and a trailing one is removed before parsing.
                if (sEditedValue.Length > 0 && sEditedValue[0] == cDecimalSeparator)
                    sEditedValue = TYPE == PARAMETER_TYPE.IP ? sEditedValue.Substring(1) : "0" + sEditedValue;
                if (sEditedValue.Length > 0 && sEditedValue[sEditedValue.Length - 1] == cDecimalSeparator)
                    sEditedValue = sEditedValue.Substring(0, sEditedValue.Length - 1);
            }
            if (TYPE == PARAMETER_TYPE.VALUE || TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.DAY || TYPE == PARAMETER_TYPE.MONTH)
            {
                // Empty input keeps the current edit value by printing it back to text.
                if (sEditedValue == "")
                    sEditedValue = PrintValue(false, EDITING_VALUE);
                int nLimitValue = 0;
                // The input and both limits are converted with the limit flag, so they are
                // compared in the same units.
                int nLimitCheckValue = ConvertExpressionToDataValue(sEditedValue, true);
                EDITING_VALUE = ConvertExpressionToDataValue(sEditedValue, false);
                // An out-of-range input is replaced by the limit, printed back to text and
                // reparsed, so EDITING_VALUE ends up as the limit in normal raw units.
                if (GetLimitValue(ref nLimitValue, false) && nLimitValue > nLimitCheckValue)
                    EDITING_VALUE = ConvertExpressionToDataValue(PrintValue(false, nLimitValue), false);
                if (GetLimitValue(ref nLimitValue, true) && nLimitValue < nLimitCheckValue)
                    EDITING_VALUE = ConvertExpressionToDataValue(PrintValue(false, nLimitValue), false);
            }
            else
                m_sValueText = sEditedValue;
        }

        public int ConvertExpressionToDataValue(string sEditedValue, bool bForLimitValue = false)
        {
            if (sEditedValue == "")
                sEditedValue = "0";
            // For limits, masked values and HOUR/DAY use a scale of 1, so their limits compare
            // unscaled.
            double dSCALE_FACTOR = bForLimitValue && (m_nBitMask >= 0 || TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.DAY) ? 1 : SCALE_FACTOR;

            // Adding half the sign of the scaled quantity before truncating rounds to nearest away
            // from zero, e.g. input 2.37 with scale 0.1 and offset 0 gives 23.7 + 0.5 = 24.2,
            // truncated to 24. Commas and dots are both mapped to the current culture's decimal
            // separator first, so either can be typed.
            double dScaled = (Convert.ToDouble(sEditedValue.Replace(",", ".").Replace(".", Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator)) - m_dOffset) / dSCALE_FACTOR;
            int nValue = (int)(dScaled + 0.5 * Math.Sign(dScaled));
            // The mask result is cast to Int16, so it wraps into the signed 16-bit range; for
            // example, mask 0xFFFF with 40000 gives -25536.
            if (m_nBitMask >= 0)
                nValue = (Int16)(nValue & m_nBitMask);
            return nValue;
        }

        /// <summary>
        /// Text for display. When the read fails and editedData has the same register, that
        /// object's pending EDITING_VALUE and VALUE_TEXT are shown instead, scaled the same way.
        /// </summary>
        public string GetPrintedValue( bool bWithUnit, dataFunction editedData = null )
        {
            string sValue = "";
            double dValue = 0;
            // Single-register TEXT needs no read; its text is fetched at the end.
            bool bOk = TYPE == PARAMETER_TYPE.TEXT && LENGTH < 2 ? true : GetValue(ref dValue, ref sValue );
            if (!bOk && editedData != null && REGISTER == editedData.REGISTER )
            {
                int nValue = editedData.EDITING_VALUE;
                if (m_nBitMask >= 0)
                    nValue &= m_nBitMask;
                dValue = m_dOffset + nValue * SCALE_FACTOR;
                if (TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.DAY)
                    dValue = Math.Truncate(dValue);
                else if (TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.MONTH)
                    dValue = dValue % 100;
                sValue = editedData.m_sValueText;
            }
            if (TYPE == PARAMETER_TYPE.VALUE || TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.DAY || TYPE == PARAMETER_TYPE.MONTH)
            {
                string sUnit = GetPrintedUnit("", false );
                // VALUE uses the unit's decimals, while time and date types use two-digit text.
                if (TYPE == PARAMETER_TYPE.VALUE)
                    sValue = GetFormattedDecimalValue(dValue);
                else
                    sValue = String.Format("{0:00}", dValue );
                if( bWithUnit )
                    sValue += string.Format(" {0}", sUnit );
            }
            else if (TYPE == PARAMETER_TYPE.DISCRETE || TYPE == PARAMETER_TYPE.DISCRETE_LIST || TYPE == PARAMETER_TYPE.DISCRETE_TOGGLE || TYPE == PARAMETER_TYPE.DISCRETE_BUTTONS)
            {
                List<KeyValuePair<string, int>> textDiscreteValues = GetDiscreteValues();
                foreach (KeyValuePair<string, int> value in textDiscreteValues)
                {
                    // Exact match of the scaled value against each choice. With no match, the
                    // two-digit text from GetValue is kept.
                    if (value.Value == dValue)
                    {
                        sValue = value.Key;
                        break;
                    }
                }
            }
            else if (TYPE == PARAMETER_TYPE.IP)
                sValue = GetValue();
            else if (TYPE == PARAMETER_TYPE.TEXT && LENGTH < 2)
                sValue = m_dataTAC.GetInternalValue(m_sNameTextID);
            return sValue;
        }

        /// <summary>
        /// Formats a given raw value the way a read value would be, for numeric types only; others
        /// give "". UpdateEditedValue uses it to turn raw limits back into text.
        /// </summary>
        public string PrintValue(bool bWithUnit, int nValue)
        {
            if (TYPE == PARAMETER_TYPE.VALUE || TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.DAY || TYPE == PARAMETER_TYPE.MONTH)
            {
                if( m_nBitMask >= 0)
                    nValue &= m_nBitMask;
                double dValue = m_dOffset + nValue * SCALE_FACTOR;
                if (TYPE == PARAMETER_TYPE.HOUR || TYPE == PARAMETER_TYPE.DAY)
                    dValue = Math.Truncate(dValue);
                else if (TYPE == PARAMETER_TYPE.MINUTE || TYPE == PARAMETER_TYPE.MONTH)
                    dValue = dValue % 100;
                string sValue = GetFormattedDecimalValue(dValue);
                return (bWithUnit ? sValue + string.Format(" {0}", GetPrintedUnit("", false ) ) : sValue); 
            }
            else
                return "";
        }

        /// <summary>
        /// Decimal places come from the matching unit entry (1 to 4); any other count uses default
        /// formatting, such as 2.5 giving "2.5".
        /// </summary>
        private string GetFormattedDecimalValue( double dValue )
        {
            string sValue = "";
            short nPrintDecimal = GetPrintDecimal("");
            if (nPrintDecimal == 1)
                sValue = String.Format("{0:0.0}", dValue);
            else if (nPrintDecimal == 2)
                sValue = String.Format("{0:0.00}", dValue);
            else if (nPrintDecimal == 3)
                sValue = String.Format("{0:0.000}", dValue);
            else if (nPrintDecimal == 4)
                sValue = String.Format("{0:0.0000}", dValue);
            else
                sValue = String.Format("{0}", dValue);
            return sValue;
        }

        /// <summary>
        /// Resolves a "#" unit reference to the first entry whose condition is empty or true,
        /// following nested references. With bOriginalText, an entry whose text is not itself a
        /// reference returns the reference string, such as "#TEMP", so callers can look up that
        /// entry's decimals and scale.
        /// </summary>
        public string GetPrintedUnit( string sValueTypeText = "",  bool bOriginalText = false )
        {
            if( sValueTypeText == "")
                sValueTypeText = m_sValueTypeText;
            if (sValueTypeText.Trim().IndexOf("#") == 0 && m_mapUnits.ContainsKey(sValueTypeText.Substring(1)))
            {
                foreach (DataUnit data in m_mapUnits[sValueTypeText.Substring(1)])
                {
                    if (data.Condition == "" || ComputeExpression(data.Condition, true) == 1)
                        return data.UnitText.Trim().IndexOf("#") != 0 & bOriginalText ? sValueTypeText : GetPrintedUnit(data.UnitText, bOriginalText);
                }
            }
            // Unknown references and plain unit IDs fall back to translation of the text itself.
            return GetTextTranslated(sValueTypeText);
        }

        /// <summary>
        /// Uses the innermost "#" reference from GetPrintedUnit and returns the first matching
        /// entry's decimals, or 0 when none applies.
        /// </summary>
        public short GetPrintDecimal(string sValueTypeText = "")
        {
            if (sValueTypeText == "")
                sValueTypeText = GetPrintedUnit(m_sValueTypeText, true);
            if (sValueTypeText.Trim().IndexOf("#") == 0 && m_mapUnits.ContainsKey(sValueTypeText.Substring(1)))
            {
                foreach (DataUnit data in m_mapUnits[sValueTypeText.Substring(1)])
                {
                    if (data.Condition == "" || ComputeExpression(data.Condition, true ) == 1)
                        return data.Decimal;
                }
            }
            return 0;
        }

        /// <summary>
        /// Same lookup as GetPrintDecimal, but evaluates the entry's scale expression, or returns 1
        /// when none applies. SCALE_FACTOR multiplies by this value.
        /// </summary>
        public double GetScaleFactorUnit(string sValueTypeText = "")
        {
            if (sValueTypeText == "")
                sValueTypeText = GetPrintedUnit(m_sValueTypeText, true);
            if (sValueTypeText.Trim().IndexOf("#") == 0 && m_mapUnits.ContainsKey(sValueTypeText.Substring(1)))
            {
                foreach (DataUnit data in m_mapUnits[sValueTypeText.Substring(1)])
                {
                    if (data.Condition == "" || ComputeExpression(data.Condition, true) == 1)
                        return ComputeExpression(data.ScaleFactorUnit);
                }
            }
            return 1;
        }

        public string GetNameTextID()
        {
            return m_sNameTextID;
        }

        /// <summary>
        /// Registers confirmed written (state 1) are dropped when they are read back. When the last
        /// one goes, MODIFIED becomes 3. Registers still at 0 stay tracked.
        /// </summary>
        public static void ReadDoneEvent( Dictionary<int,int> mapRegValRec )
        {
            if (mapRegValRec == null)
                return;
            foreach( var pair in mapRegValRec )
            {
                UInt16 nRegister = (UInt16)( pair.Key );
                if (m_mapModified.ContainsKey( nRegister ) && m_mapModified[nRegister] == 1)
                {
                    m_mapModified.Remove( nRegister );
                    if (m_mapModified.Count == 0)
                        m_nModified = 3;
                }
            }
        }

        /// <summary>
        /// Moves a tracked register to state 1; registers not being tracked are ignored.
        /// </summary>
        public static void WriteDoneEvent( UInt16 nAddress, UInt16 nRegister )
        {
            if( m_mapModified.ContainsKey( nRegister ) )
                m_mapModified[nRegister] = 1;
        }

        public static void ClearUnitData()
        {
            m_mapUnits.Clear();
        }

        /// <summary>
        /// Entries for the same ID accumulate in call order, which is the order GetPrintedUnit,
        /// GetPrintDecimal and GetScaleFactorUnit try them.
        /// </summary>
        public static void AddUnit(string sUnitID, string sUnit, string sCondition, string sScaleFactorUnit, Int16 nDecimal )
        {
            if (!m_mapUnits.ContainsKey(sUnitID))
                m_mapUnits.Add( sUnitID, new List<DataUnit>() );
            DataUnit data = new DataUnit();
            data.UnitText = sUnit;
            data.Condition = sCondition;
            data.ScaleFactorUnit = sScaleFactorUnit;
            data.Decimal = nDecimal;
            m_mapUnits[sUnitID].Add(data);
        }

        /// <summary>
        /// Pads the list with empty conditions up to the index, so "" means no condition. A
        /// negative index appends and returns the new index. For example, index 2 on an empty list
        /// gives ["", "", condition] and returns 2.
        /// </summary>
        public static Int16 AddListCondition(Int16 nIndexList, string sCondition)
        {
            if (m_arListConditions == null)
                m_arListConditions = new List<string>();
            // don't let any space
            while (nIndexList >= m_arListConditions.Count)
                m_arListConditions.Add("");
            // add it on the end
            if (nIndexList < 0)
            {
                m_arListConditions.Add(sCondition);
                nIndexList = (short)( m_arListConditions.Count - 1 );
            }
            m_arListConditions[nIndexList] = sCondition;
            return nIndexList;
        }

        public static string GetTextTranslated( string sTextID )
        {
            // "+" joins several text IDs, translated separately and separated by spaces; "A+B"
            // gives the translations of A and B with a space between.
            string[] arTextIDs = sTextID.Split('+');
            string sTranslatedText = "";
            foreach( string sSubTextID in arTextIDs )
            {
                if (sTranslatedText != "")
                    sTranslatedText += " ";
                try
                {
                    string sTranslate = IxteTix.Properties.Resources.ResourceManager.GetString(sSubTextID.Trim(), IxteTix.Properties.Resources.Culture);
                    // A missing resource falls back to the ID text.
                    if (sTranslate == null)
                        sTranslate = sSubTextID;
                    sTranslatedText += sTranslate.Trim();
                }
                catch (ArgumentNullException) { sTranslatedText = sTranslatedText ?? ""; }
                catch (InvalidOperationException) { sTranslatedText = sTranslatedText ?? ""; }
                catch (System.Resources.MissingManifestResourceException) { sTranslatedText += sSubTextID;  }
                catch (System.Resources.MissingSatelliteAssemblyException) { sTranslatedText = sTranslatedText ?? ""; }

                // Nothing translated so far: falls back to the raw ID.
                if (sTranslatedText == null || sTranslatedText == "")
                    sTranslatedText += sSubTextID;
            }
            return sTranslatedText;
        }
        //////////////////////////////////////////////////////////////////////////
        // Property
        public static short MODIFIED { get { return m_nModified; } set { if (value == 0) m_mapModified.Clear(); m_nModified = value; } }
        /// <summary>
        /// A nonzero register makes the parameter register-backed, so any internal value of the
        /// same name is removed. Setting REGISTER before NAME_TEXT keeps one from being created at
        /// all.
        /// </summary>
        public ushort REGISTER { get { return m_nRegister; } set { m_nRegister = value; if (m_nRegister != 0 && m_dataTAC.IsInternalValue(m_sNameTextID)) m_dataTAC.RemoveInternalValue(m_sNameTextID); } }
        public string VALIDATION { get { return m_sValidation; } set { m_sValidation = value; } }
        public string CONDITION_TO_SHOW { get { return m_sConditionToShow; } set { m_sConditionToShow = value; } }
        /// <summary>
        /// Translated on each read. Setting it creates an internal value "0" for a register-less
        /// parameter that is not a SECTION or COLUMN_HEADER, unless that value already exists.
        /// </summary>
        public string NAME_TEXT { get { return GetTextTranslated( m_sNameTextID ); } set { m_sNameTextID = value; if (m_nRegister == 0 && TYPE != PARAMETER_TYPE.SECTION && TYPE != PARAMETER_TYPE.COLUMN_HEADER && !m_dataTAC.IsInternalValue(m_sNameTextID ) ) m_dataTAC.SetInternalValue(m_sNameTextID, "0", false); } }
        public string DESCRIPTION_TEXT { get { return GetTextTranslated( m_sDescriptionTextID ); } set { m_sDescriptionTextID = value; } }
        public string TEXT_APPEND { get { return m_sTextAppend; } set { m_sTextAppend = value; } }
        public short COLUMN_INDEX { get { return m_nColumnIndex; } set { m_nColumnIndex = value; } }
        public short WIDTH_PERCENT { get { return m_nWidthPrecent; } set { m_nWidthPrecent = value; } }
        public short LEFT_MARGIN_PERCENT { get { return m_nLeftMarginPrecent; } set { m_nLeftMarginPrecent = value; } }
        public DataTAC.VALUE_TYPE ValueType { get { return m_valueType; } set { m_valueType = value; } }
        public string ValueTypeText { get { return m_sValueTypeText; } set { m_sValueTypeText = value; } }
        public PARAMETER_TYPE TYPE { get { return m_type; } set { m_type = value; } }
        public string DISCRETE_VALUES { get { return m_sDiscreteValues; } set { m_sDiscreteValues = value; } }
        public int EDITING_VALUE { get { return m_nEditingValue; } set { m_nEditingValue = value; } }
        public string MIN_VALUE { get { return m_sMinValue; } set { m_sMinValue = value; } }
        public string MAX_VALUE { get { return m_sMaxValue; } set { m_sMaxValue = value; } }
        public string SET_VALUE { get { return m_sSetValue; } set { m_sSetValue = value; } }
        public string SCALE_FACTOR_SET { set { m_sScaleFactor = value; } }
        /// <summary>
        /// Evaluated on every access. For example, "0.1" with a unit factor of 10 gives 1.0.
        /// </summary>
        public double SCALE_FACTOR { get { return ComputeExpression(m_sScaleFactor) * GetScaleFactorUnit(""); } }
        public double OFFSET { get { return m_dOffset; } set { m_dOffset = value; } }
        /// <summary>
        /// Resolved like GetLimitValue: "#" means an internal value or a register, anything else is
        /// an expression in raw units. Returns 0 when empty, and does not report a failed register
        /// read.
        /// </summary>
        public int GetSetValue()
        {
            int nSetValue = 0;
            if (m_sSetValue.Trim().IndexOf("#") == 0)
            {
                if (m_dataTAC.IsInternalValue(m_sSetValue.Substring(1)))
                    nSetValue = Convert.ToInt32(m_dataTAC.GetInternalValue(m_sSetValue.Substring(1)));
                else
                    m_dataTAC.GetRegisterValue(ref nSetValue, Convert.ToUInt16(m_sSetValue.Substring(1)), m_nLength == 2);
            }
            else if( m_sSetValue != "" )
                nSetValue = ConvertExpressionToDataValue(m_sSetValue, true);
            return nSetValue;
        }
        public ushort LENGTH { get { return m_nLength; } set { m_nLength = value; } }
        public string READ_ONLY { get { return m_sReadOnly; } set { m_sReadOnly = value; } }
        public int BIT_MASK { get { return m_nBitMask; } set { m_nBitMask = value; } }
        public string VALUE_TEXT { get { return m_sValueText; } set { m_sValueText = value; } }
        public Int16 INDEX_LIST { get { return m_nIndexList; } set { m_nIndexList = value; } }
        //////////////////////////////////////////////////////////////////////////
        public static DataTAC DATA_TAC { get { return m_dataTAC; } set { m_dataTAC = value; } }
        //////////////////////////////////////////////////////////////////////////
    }
}
