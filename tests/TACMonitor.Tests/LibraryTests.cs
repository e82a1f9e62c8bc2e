/*
 * Tests DataTAC, ZalleTo, dataFunction and DataLog without a board. Most tests build a simulated
 * DataTAC from a par.bin written by Simulated, so every read comes from that file's register/value
 * pairs and every write changes the simulation. The write-queue and default tests instead parse a
 * TCP/IP configuration whose link is never opened. par.bin, the output files and dataFunction's
 * static DATA_TAC and unit table are shared by all tests, which works only because the assembly
 * runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using DataTACLib;
using IxteTix;
using QuameVio;
using Xunit;

namespace TACMonitor.Tests
{
    /// <summary>
    /// DataTAC with its write queue in sight.
    /// </summary>
    public class QueueDataTAC : DataTAC
    {
        /// <summary>
        /// Pairs each queued register with the value at the same index in m_arValuesToWrite, e.g.
        /// "40202=1", in queue order.
        /// </summary>
        public string[] Queue { get { return m_arRegistersToWrite.Select((r, i) => r + "=" + m_arValuesToWrite[i]).ToArray(); } }
    }

    /// <summary>
    /// What the libraries do, as their callers use them: DataTAC (simulated or on an unopened
    /// link), ZalleTo, dataFunction and DataLog.
    /// </summary>
    public class LibraryTests
    {
        static XmlDocument Config(string sComType, string sRegistersToSave = "")
        {
            XmlDocument docConfig = new XmlDocument();
            // Every configuration uses COM1 and address 1. sRegistersToSave is inserted as raw
            // XML, so callers pass R elements.
            docConfig.LoadXml(string.Format("<TACMonitor><Config ComType=\"{0}\" Port=\"COM1\" Address=\"1\" /><RegistersToSave>{1}</RegistersToSave></TACMonitor>", sComType, sRegistersToSave));
            return docConfig;
        }

        /// <summary>
        /// A simulated board from a par.bin of register/value pairs (board ID 0 reads as 26006).
        /// </summary>
        static T Simulated<T>(string sRegistersToSave = "", params int[] arRegisterValues) where T : DataTAC, new()
        {
            // File.Create truncates any earlier par.bin, so the simulation holds only this call's
            // pairs. Each pair is written as a big-endian 2-byte register, then a big-endian
            // 2-byte value. arRegisterValues must hold an even count.
            using (FileStream stream = File.Create(Path.Combine(Board.Dir, "par.bin")))
            {
                for (int nIndex = 0; nIndex < arRegisterValues.Length; nIndex += 2)
                    stream.Write(new[] { (byte)(arRegisterValues[nIndex] >> 8), (byte)arRegisterValues[nIndex], (byte)(arRegisterValues[nIndex + 1] >> 8), (byte)arRegisterValues[nIndex + 1] }, 0, 4);
            }
            T dataTAC = new T();
            dataTAC.ParseConfig(Config("SIM", sRegistersToSave));
            // Fails the test at once if the simulated board data is not valid, e.g. when 40003 is
            // missing.
            Assert.True(dataTAC.HasValidGeneralDataFromBoardAsynchronous());
            return dataTAC;
        }

        [Fact]
        public void SimulationLoadsParBinDerivesRegistersAndSavesOnEndCom()
        {
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0, 40005, 2, 40425, 215, 40600, 7, 40608, 1, 40426, 1);
            // Board ID 0 in 40003 gives TAC6, and 40005 = 2 gives major version 2.
            Assert.Equal(DataTAC.TYPE_CB.TAC6, dataTAC.GetTypeCB());
            Assert.Equal(2, dataTAC.GetVerMaj());

            // One poll: derived registers
            dataTAC.FactoryResetDone = DataTAC.FACTORY_RESET.DONE;
            // The asserts show what one poll derives: receiver type 7 from 40600, 40055 set to 3,
            // 40426 changed from 1 to 6, and 40405 holding the current year.
            dataTAC.ReadRegistersAsynchronous();
            Assert.Equal(7, dataTAC.GetRecType());
            Assert.Equal(3, dataTAC.GetSimValue(40055, false));
            Assert.Equal(6, dataTAC.GetSimValue(40426, false));
            Assert.Equal(DateTime.Now.Year, dataTAC.GetSimValue(40405, false));

            dataTAC.SetHeatSP(22.5);
            // EndCom saves the simulated registers to par.bin. A fresh DataTAC on the SIM
            // configuration then reads 22.5 back without any other setup.
            dataTAC.EndCom();
            DataTAC dataTACAgain = new DataTAC();
            dataTACAgain.ParseConfig(Config("SIM"));
            double dSetpoint = 0;
            Assert.True(dataTACAgain.GetHeatSP(ref dSetpoint));
            Assert.Equal(22.5, dSetpoint);
        }

        [Fact]
        public void SimulationLoadsTheProfileOfTheReceiverType()
        {
            string sDir = Path.Combine(Board.Dir, "26006");
            Directory.CreateDirectory(sDir);
            // Profile files live in a folder named after 26006, the type number that board ID 0
            // reads as. Each file name starts with the receiver type number, followed by its
            // descriptors.
            File.WriteAllBytes(Path.Combine(sDir, "123456_GLOBAL X 10 (A).bin"), new byte[] { 0x9E, 0x66, 0, 5 });
            File.WriteAllBytes(Path.Combine(sDir, "654321_GLOBAL X 12 (B).bin"), new byte[] { 0x9E, 0x66, 0, 6 });
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0);
            // The descriptors X, GLOBAL, 12 and B match the second file only, giving 654321.
            // Unmatched descriptors give -1.
            Assert.Equal(654321, dataTAC.FindRecTypeFromSimPar("X", "GLOBAL", "12", "B"));
            Assert.Equal(-1, dataTAC.FindRecTypeFromSimPar("X", "GLOBAL", "14", "B"));
            // Selecting a receiver type, directly or by writing 40600, loads that profile's
            // register into the simulation, so 40550 follows the chosen file.
            dataTAC.SetRecTypeCB(123456);
            Assert.Equal(5, dataTAC.GetSimValue(40550, false));
            dataTAC.WriteValueToCB(654321, 40600, true);
            Assert.Equal(6, dataTAC.GetSimValue(40550, false));
        }

        [Fact]
        public void TypedWritesReadBackThroughTheirGetters()
        {
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0, 40155, 215, 40162, 187, 40096, 998, 40300, 5);
            // 40155 = 215 reads as 21.5 °C, and 40162 = 187 as 18.7.
            Assert.Equal(21.5, dataTAC.GetT1());
            // T8 is 40162, after T1...T7 = 40155...40161
            Assert.Equal(18.7, dataTAC.GetT8());

            dataTAC.SetTimeSlotStart(7, 30, 2, 1);
            short nHour = 0;
            short nMinute = 0;
            Assert.True(dataTAC.GetTimeSlotHour(ref nHour, 2, 1) && dataTAC.GetTimeSlotMinute(ref nMinute, 2, 1));
            Assert.Equal(new short[] { 7, 30 }, new[] { nHour, nMinute });
            // The start is stored as hour × 100 + minute, so 07:30 for indices 2 and 1 lands as
            // 730 in 41080.
            Assert.Equal(730, dataTAC.GetSimValue(41080, false));

            dataTAC.SetSeasonPeriod(DataTAC.SEASON_FEATURE.HEATING, 1, 10, 30, 4);
            short nDayStart = 0, nMonthStart = 0, nDayEnd = 0, nMonthEnd = 0;
            Assert.True(dataTAC.GetSeasonPeriod(DataTAC.SEASON_FEATURE.HEATING, ref nDayStart, ref nMonthStart, ref nDayEnd, ref nMonthEnd));
            Assert.Equal(new short[] { 1, 10, 30, 4 }, new[] { nDayStart, nMonthStart, nDayEnd, nMonthEnd });
            // 41806 holds the end day 30 of the heating season just written.
            Assert.Equal(30, dataTAC.GetSimValue(41806, false));

            // 2138 h set, 998 h run: 1140 h = 47.5 days, rounded to 48
            dataTAC.SetMaintenancePeriod(false, true);
            Assert.Equal(48, dataTAC.GetMaintenancePeriodRest(false));

            dataTAC.EnableComfort(true, false);
            dataTAC.SetSimValue(40098, 1, false);
            Assert.Equal(DataTAC.VALUE_COMFORT.HEATING, dataTAC.GetComfortMode());
            // Only the alarm list's leading flags are asserted.
            Assert.StartsWith("101000", dataTAC.GetActiveAlarmList());
        }

        [Fact]
        public void GettersKeepTheirDefaultForARegisterNotReceived()
        {
            DataTAC dataTAC = new DataTAC();
            dataTAC.ParseConfig(Config("TCP/IP"));
            // Nothing has been received on the unopened link, so getters return defaults:
            // UNDEFINED, -2, false. An expression naming an unread register gives EXP_ERROR_CODE.
            Assert.Equal(DataTAC.OPERATING_MODE.UNDEFINED, dataTAC.GetOperatingMode());
            Assert.Equal(-2, dataTAC.GetCT());
            Assert.False(dataTAC.HasValidGeneralDataFromBoardAsynchronous());
            int nValue = 0;
            Assert.False(dataTAC.GetRegisterValue(ref nValue, 40003, false));
            Assert.Equal(DataTAC.EXP_ERROR_CODE, dataTAC.ComputeExpression("#40003+1"));
        }

        [Fact]
        public void TheWriteQueueDropsOnlyTrueDuplicates()
        {
            // The link is not open, so every write waits in the queue
            QueueDataTAC dataTAC = new QueueDataTAC();
            dataTAC.ParseConfig(Config("TCP/IP"));
            // 1 then 0 to the same register are both kept because the values differ. The repeated
            // UserSpeed(3) matches the queued 40203=3 and is dropped.
            dataTAC.UserAuto(1);
            dataTAC.UserAuto(0);
            dataTAC.UserSpeed(3);
            dataTAC.UserSpeed(3);
            // 0x12345 is 74565 and is queued as two registers: the low word 0x2345 = 9029 in
            // 40600, then the high word 1 in 40601.
            dataTAC.SetRecTypeCB(0x12345);
            Assert.Equal(new[] { "40202=1", "40202=0", "40203=3", "40600=9029", "40601=1" }, dataTAC.Queue);
            // True while writes wait in the queue.
            Assert.True(dataTAC.WritingRegister());
        }

        [Fact]
        public void TheEvaluatorHonoursPrecedenceSignsBooleansAndInternalValues()
        {
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0, 40155, 215, 40020, 1, 40021, 1);
            Assert.Equal(10, dataTAC.ComputeExpression("2*3+4"));
            // Equal precedence runs left to right: 8 / 2 = 4, then 4 × 3 = 12.
            Assert.Equal(12, dataTAC.ComputeExpression("8/2*3"));
            Assert.Equal(14, dataTAC.ComputeExpression("2*(3+4)"));
            Assert.Equal(4, dataTAC.ComputeExpression("10-3*2"));
            // A minus after an operator is a sign: 5 × (−2).
            Assert.Equal(-10, dataTAC.ComputeExpression("5*-2"));
            // 40155 = 215, so 215 × 2 + 1 = 431.
            Assert.Equal(431, dataTAC.ComputeExpression("#40155*2+1"));
            // 40020 and 40021, both 1, are read together as one 32-bit value: 1 × 65536 + 1 =
            // 65537.
            Assert.Equal(65537, dataTAC.ComputeExpression("#40020"));
            // Division by zero gives EXP_ERROR_CODE rather than throwing.
            Assert.Equal(DataTAC.EXP_ERROR_CODE, dataTAC.ComputeExpression("4/0"));

            // In boolean mode the result is 1 or 0. An empty condition counts as true.
            Assert.Equal(1, dataTAC.ComputeExpression("1*0+1", true));
            Assert.Equal(0, dataTAC.ComputeExpression("1*0", true));
            Assert.Equal(1, dataTAC.ComputeExpression("#40155>=215", true));
            Assert.Equal(0, dataTAC.ComputeExpression("#40155!=215", true));
            Assert.Equal(1, dataTAC.ComputeExpression("", true));
            // Literals are scaled like the value type: 20 °C is 200 raw
            Assert.Equal(415, dataTAC.ComputeExpression("(#40155+20)", false, 0, DataTAC.VALUE_TYPE.TEMPERATURE));
            // Parentheses make no difference: 215 + 200 = 415 either way.
            Assert.Equal(415, dataTAC.ComputeExpression("#40155+20", false, 0, DataTAC.VALUE_TYPE.TEMPERATURE));

            dataTAC.SetInternalValue("MODE", "3");
            dataTAC.SetInternalValue("DOUBLE", "#MODE*2");
            // An internal value may hold an expression over other internal values, computed when
            // used: #MODE × 2 = 6.
            Assert.Equal(6, dataTAC.ComputeExpression("#DOUBLE"));
            dataTAC.SetInternalValue("BOOST", "1", true);
            Assert.Equal("1", dataTAC.GetInternalValueAutoReset()["BOOST"]);
            // Auto-reset values are listed while set to "1". Setting one back to "0" removes it
            // from the list.
            dataTAC.SetInternalValue("BOOST", "0", true);
            Assert.Empty(dataTAC.GetInternalValueAutoReset());
        }

        [Fact]
        public void UnitsConvertBetweenDisplayAndBoardValues()
        {
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0);
            // The comma form "21,5" gives 215 raw, as asserted.
            Assert.Equal(215, dataTAC.ConvertExpressionToDataValue("21,5", DataTAC.VALUE_TYPE.TEMPERATURE));
            // The expected text is formatted in the current culture, so it follows that culture's
            // decimal separator.
            Assert.Equal(string.Format("{0:0.0}", 21.5), dataTAC.ConvertDataValueToExpression(DataTAC.VALUE_TYPE.TEMPERATURE, 215));
            // 60 hours is 2.5 days, shown as "3".
            Assert.Equal("3", dataTAC.ConvertDataValueToExpression(DataTAC.VALUE_TYPE.DAY_FROM_HOURS, 60));
            Assert.Equal("42", dataTAC.ConvertDataValueToExpression(DataTAC.VALUE_TYPE.NONE, 42));
        }

        [Fact]
        public void SaveRegistersWritesEachRegisterOnceAndJoins32BitValues()
        {
            // 131 plain registers, 40000 to 40130, plus 40600 flagged Type_32 and 40602 after it.
            string sRegisters = string.Join("", Enumerable.Range(40000, 131).Select(n => string.Format("<R Num=\"{0}\" Desc=\"D{0}\" />", n)))
                + "<R Num=\"40600\" Desc=\"Receiver\" Type_32=\"1\" /><R Num=\"40602\" Desc=\"Next\" />";
            // 40600 = 0x86A0 (34464) and 40601 = 1 join as 1 × 65536 + 34464 = 100000, so 40601 is
            // the high word. 49154 to 49157 feed the SN in the header, and 40005 = 2 gives version
            // 2.0.0.0.
            DataTAC dataTAC = Simulated<DataTAC>(sRegisters, 40003, 0, 40005, 2, 40119, 7, 40600, 0x86A0, 40601, 1, 49154, 4096, 49155, 37122, 49156, 0, 49157, 0);
            string sFile = Path.Combine(Board.Dir, "registers.csv");
            Assert.True(dataTAC.SaveRegisters(sFile));
            string[] arLines = File.ReadAllLines(sFile);
            Assert.StartsWith("SN;20190001;VS;2.0.0.0;", arLines[0]);
            // One header line, 131 plain lines, then 40600 and 40602. 40601 gets no line of its
            // own.
            Assert.Equal(1 + 131 + 2, arLines.Length);
            Assert.Single(arLines, "40119;D40119;7");
            Assert.Contains("40600;Receiver;100000", arLines);
            Assert.Equal("40602;Next;0", arLines.Last());
            // A register without a Desc fails the whole save
            Assert.False(Simulated<DataTAC>("<R Num=\"40003\" />", 40003, 0).SaveRegisters(sFile));
        }

        [Fact]
        public void BootloadRunsModloaderWithThePortAndFiles()
        {
            // Modloader runs from the prepended stubs folder and logs its working folder, then its
            // arguments, to bootload.log.
            string sLog = Monitor.UseModloaderStandIn("bootload.log");
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0);
            dataTAC.m_zalleTo.FILE_APP_NAME = "iprog-28tac6.s19";
            dataTAC.Bootload();
            string[] arLog = File.ReadAllLines(sLog);
            Assert.Equal("cwd " + Board.Dir.TrimEnd('/'), arLog[0]);
            // COM1 and address 1 come from the configuration, and the file from FILE_APP_NAME.
            Assert.Equal("args serial COM1 9600 1 -p iprog-28tac6.s19", arLog[1]);
        }

        [Fact]
        public void ZalleToWeighsVersionsAndLooksUpHardwareVersions()
        {
            Assert.Equal(10203004, ZalleTo.ZalleTo.GetNumVS("1.2.3.4"));
            Assert.True(ZalleTo.ZalleTo.GetNumVS("1.2.4.3") > ZalleTo.ZalleTo.GetNumVS("1.2.3.4"));
            Assert.Equal(0, ZalleTo.ZalleTo.GetNumVS("1.2.3"));
            ZalleTo.ZalleTo zalleTo = new ZalleTo.ZalleTo { VER_MAJ = 1, VER_MIN = 2, VER_REV = 4, VER_BUILD = 3, LAST_VERSION = "1.2.3.4" };
            // The board runs 1.2.4.3. A lower LAST_VERSION gives false, and an equal one gives
            // true.
            Assert.False(zalleTo.CheckGoodVS());
            zalleTo.LAST_VERSION = "1.2.4.3";
            Assert.True(zalleTo.CheckGoodVS());
            zalleTo.VH = "1.5";
            zalleTo.VH_MIN = "2.0";
            // VH 1.5 is below VH_MIN 2.0.
            Assert.True(zalleTo.CheckOldVH());

            string sFile = Path.Combine(Monitor.RepoDir, "TACMonitor", "Shipped_Serial_Numbers.csv");
            Assert.Equal("2.1", zalleTo.LookForVH(sFile, "20190002"));
            Assert.Equal("1.0", zalleTo.LookForVH(sFile, "2019000"));
            Assert.Equal("999.999.999", zalleTo.LookForVH(sFile, "77", 3));

            zalleTo.BuildNumberSN("20190001");
            // −28414 is 37122 read as a signed short (37122 − 65536), the same words the save test
            // puts in 49154 and 49155.
            Assert.Equal(new short[] { 4096, -28414, 0, 0 }, new[] { zalleTo.SN1, zalleTo.SN2, zalleTo.SN3, zalleTo.SN4 });
            Assert.Equal("20190001", zalleTo.GetSerialNumberFromRegisters());
        }

        static dataFunction Setting(dataFunction.PARAMETER_TYPE type, ushort nRegister)
        {
            dataFunction data = new dataFunction(type, "ID_SETTING", "");
            data.REGISTER = nRegister;
            return data;
        }

        [Fact]
        public void DataFunctionPrintsEditsWithinLimitsAndWritesBack()
        {
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0, 40425, 215, 40202, 1);
            dataFunction.DATA_TAC = dataTAC;
            // The unit table is static, so it is cleared before TEMP is added again.
            dataFunction.ClearUnitData();
            dataFunction.AddUnit("TEMP", "°C", "", "1", 1);
            dataFunction setpoint = Setting(dataFunction.PARAMETER_TYPE.VALUE, 40425);
            setpoint.SCALE_FACTOR_SET = "0.1";
            setpoint.ValueTypeText = "#TEMP";
            setpoint.MIN_VALUE = "15";
            setpoint.MAX_VALUE = "30";
            // 215 raw × 0.1 is shown with one decimal and the unit of #TEMP.
            Assert.Equal(string.Format("{0:0.0} °C", 21.5), setpoint.GetPrintedValue(true));

            setpoint.UpdateEditedValue("35");
            // 35 is above MAX_VALUE 30 and becomes 300 raw; 12 below MIN_VALUE 15 becomes 150.
            Assert.Equal(300, setpoint.EDITING_VALUE);
            setpoint.UpdateEditedValue("12");
            Assert.Equal(150, setpoint.EDITING_VALUE);
            setpoint.UpdateEditedValue("22.4");
            setpoint.UpdateValueFromEditing();
            // 22.4 is written as 224 raw.
            Assert.Equal(224, dataTAC.GetSimValue(40425, false));
            Assert.Equal(1, dataFunction.MODIFIED);
            dataFunction.WriteDoneEvent(1, 40425);
            dataFunction.ReadDoneEvent(new Dictionary<int, int> { { 40425, 224 } });
            // MODIFIED goes from 1 after the write to 3 once the write and a read of the same
            // value are reported.
            Assert.Equal(3, dataFunction.MODIFIED);

            dataFunction mode = Setting(dataFunction.PARAMETER_TYPE.DISCRETE, 40202);
            mode.DISCRETE_VALUES = "Off=0;On=1";
            // The raw value 1 maps to "On" through the name=value list.
            Assert.Equal("On", mode.GetPrintedValue(false));

            dataFunction address = Setting(dataFunction.PARAMETER_TYPE.IP, 40700);
            // Each dotted part is checked against 65535 before anything is written.
            address.UpdateEditedValue("127.0.0.9");
            address.UpdateValueFromEditing();
            Assert.Equal("127.0.0.9", address.GetValue());
            // A part above 65535: nothing is written
            address.UpdateEditedValue("127.0.0.70000");
            address.UpdateValueFromEditing();
            Assert.Equal("127.0.0.9", address.GetValue());

            // Typed from the decimal separator: a half; a signed setting keeps its minus sign
            dataFunction fraction = Setting(dataFunction.PARAMETER_TYPE.VALUE, 40430);
            fraction.SCALE_FACTOR_SET = "0.1";
            // A value typed from the culture's decimal separator, ".5" with scale 0.1, gives 5
            // raw.
            fraction.UpdateEditedValue(System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator + "5");
            Assert.Equal(5, fraction.EDITING_VALUE);
            fraction.ValueType = DataTAC.VALUE_TYPE.SIGNED_DIGITS;
            Assert.Equal("-12", fraction.CorrectEditingValue("-12"));

            dataFunction name = Setting(dataFunction.PARAMETER_TYPE.TEXT, 40710);
            name.LENGTH = 2;
            name.UpdateEditedValue("ABC");
            name.UpdateValueFromEditing();
            // Two characters per register, first in the high byte, with the last register padded
            // with 0: "ABC" gives 0x4142 and 0x4300.
            Assert.Equal(new[] { 0x4142, 0x4300 }, new[] { dataTAC.GetSimValue(40710, false), dataTAC.GetSimValue(40711, false) });
            Assert.Equal("ABC", name.GetValue());
        }

        [Fact]
        public void DataFunctionConditionsAndRounding()
        {
            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0, 40425, 215);
            dataFunction.DATA_TAC = dataTAC;
            dataFunction data = Setting(dataFunction.PARAMETER_TYPE.VALUE, 40425);
            data.CONDITION_TO_SHOW = "#40425>200";
            // Conditions are boolean expressions on current values: 215 > 200 shows the setting,
            // and 215 < 200 hides it.
            Assert.True(data.IsParameterVisible());
            data.CONDITION_TO_SHOW = "#40425<200";
            Assert.False(data.IsParameterVisible());
            Assert.False(data.IsReadOnly());
            data.READ_ONLY = "#40425=215";
            // A single = compares, so READ_ONLY holds while 40425 is 215.
            Assert.True(data.IsReadOnly());

            // Rounded by the sign of the scaled quantity
            data.SCALE_FACTOR_SET = "0.1";
            data.OFFSET = -10;
            // The asserts fit (typed − OFFSET) / SCALE_FACTOR_SET: (−5 + 10) / 0.1 = 50.
            Assert.Equal(50, data.ConvertExpressionToDataValue("-5"));
            data.SCALE_FACTOR_SET = "1";
            data.OFFSET = 10;
            // 5.6 − 10 = −4.4 gives −4, and 13.4 − 10 = 3.4 gives 3.
            Assert.Equal(-4, data.ConvertExpressionToDataValue("5.6"));
            Assert.Equal(3, data.ConvertExpressionToDataValue("13.4"));
        }

        [Fact]
        public void DataLogReadsTheConfigAndSavesVersionAndRegisterValues()
        {
            XmlDocument docConfig = new XmlDocument();
            docConfig.Load(Path.Combine(Monitor.RepoDir, "TACMonitor", "Config.xml"));
            DataLog.LoadDataLogFromDoc(docConfig);
            Assert.Equal(new ushort[] { 1, 2, 40202, 40425, 40540 }, DataLog.ListDataLog.Select(d => d.REGISTER).ToArray());
            DataLog dataLog = DataLog.ListDataLog[4];
            // The fifth entry, 40540, spans two registers, is saved and written but not logged,
            // and waits 100 before the next write.
            Assert.Equal(new object[] { (ushort)2, true, true, false, 100 }, new object[] { dataLog.LENGTH, dataLog.SAVE, dataLog.WRITE, dataLog.LOG, dataLog.DELAY_NEXT_WRITE });

            DataTAC dataTAC = Simulated<DataTAC>("", 40003, 0, 40202, 1, 40425, 215, 40540, 0x86A0, 40541, 1);
            string sFile = Path.Combine(Board.Dir, "datalog.txt");
            Assert.Equal("", DataLog.SaveData(dataTAC, sFile, "2.5"));
            // Version "2.5" fills registers 1 and 2. 40540 = 0x86A0 and 40541 = 1 join as 100000.
            Assert.Equal(new[] { "1;2", "2;5", "40202;1", "40425;215", "40540;100000" }, File.ReadAllLines(sFile));
            // A path into a folder that does not exist returns an error text instead of throwing.
            Assert.NotEqual("", DataLog.SaveData(dataTAC, Path.Combine(Board.Dir, "missing", "datalog.txt"), "2.5"));
        }
    }
}
