/*
 * Runs the libraries once against a simulated board and prints each result to the console. A
 * par.bin beside the executable seeds the simulation. DataTAC then loads its configuration, checks
 * the board data, and round-trips a heating setpoint, a Monday time slot and the heating season
 * through their setters and getters. A dataFunction bound through the static DATA_TAC shows an
 * edit above MAX_VALUE being limited. DataLog and SaveRegisters write their files, and EndCom
 * leaves par.bin saved.
 */
using System;
using System.IO;
using System.Xml;
using DataTACLib;
using IxteTix;
using QuameVio;

namespace LibraryExample
{
    /// <summary>
    /// The host's part for the libraries: DataTAC in simulation, a few typed writes and reads, an
    /// expression, one HMI setting, DataLog and the register snapshot.
    /// </summary>
    class Program
    {
        static void Main()
        {
            string sDir = AppDomain.CurrentDomain.BaseDirectory;
            string sParBin = Path.Combine(sDir, "par.bin");
            // The file is seeded only when absent, so registers saved by an earlier run's EndCom
            // are read again on the next run.
            if (!File.Exists(sParBin))
            {
                // Register 40003 (board ID) = 0, read as a TAC6 in simulation
                File.WriteAllBytes(sParBin, new byte[] { 0x9C, 0x43, 0, 0 });
            }
            DataTAC dataTAC = new DataTAC();
            dataTAC.LoadConfig();
            dataTAC.HasValidGeneralDataFromBoardAsynchronous();
            Console.WriteLine("Board: {0}", dataTAC.GetTypeCB());

            dataTAC.SetHeatSP(21.5);
            double dSetpoint = 0;
            dataTAC.GetHeatSP(ref dSetpoint);
            Console.WriteLine("Heating setpoint written 21.5, read {0}", dSetpoint);

            dataTAC.SetTimeSlotStart(7, 30, 0, 0);
            short nHour = 0;
            short nMinute = 0;
            dataTAC.GetTimeSlotHour(ref nHour, 0, 0);
            dataTAC.GetTimeSlotMinute(ref nMinute, 0, 0);
            Console.WriteLine("Time slot 1 of Monday written 07:30, read {0:00}:{1:00}", nHour, nMinute);

            dataTAC.SetSeasonPeriod(DataTAC.SEASON_FEATURE.HEATING, 1, 10, 30, 4);
            short nDayStart = 0, nMonthStart = 0, nDayEnd = 0, nMonthEnd = 0;
            dataTAC.GetSeasonPeriod(DataTAC.SEASON_FEATURE.HEATING, ref nDayStart, ref nMonthStart, ref nDayEnd, ref nMonthEnd);
            Console.WriteLine("Heating season written 1/10 - 30/4, read {0}/{1} - {2}/{3}", nDayStart, nMonthStart, nDayEnd, nMonthEnd);

            // #OFFSET names an internal value the same way #40425 names a register, so the printed
            // result is the raw value of 40425 plus 5.
            dataTAC.SetInternalValue("OFFSET", "5");
            Console.WriteLine("#40425+#OFFSET = {0}", dataTAC.ComputeExpression("#40425+#OFFSET"));

            // DATA_TAC and the unit table are static, so they are set before any dataFunction is
            // built and serve every instance.
            dataFunction.DATA_TAC = dataTAC;
            dataFunction.AddUnit("TEMP", "°C", "", "1", 1);
            dataFunction setpoint = new dataFunction(dataFunction.PARAMETER_TYPE.VALUE, "Heating setpoint", "");
            setpoint.REGISTER = 40425;
            setpoint.SCALE_FACTOR_SET = "0.1";
            setpoint.ValueTypeText = "#TEMP";
            setpoint.MIN_VALUE = "15";
            setpoint.MAX_VALUE = "30";
            Console.WriteLine("Setting: {0}", setpoint.GetPrintedValue(true));
            // 35 is above MAX_VALUE 30, so the edit becomes 30 (300 raw with the 0.1 scale), and
            // UpdateValueFromEditing writes that value.
            setpoint.UpdateEditedValue("35");
            setpoint.UpdateValueFromEditing();
            Console.WriteLine("Setting edited to 35, limited to {0}", setpoint.GetPrintedValue(true));

            XmlDocument docConfig = new XmlDocument();
            docConfig.Load(Path.Combine(sDir, "Config.xml"));
            DataLog.LoadDataLogFromDoc(docConfig);
            // SaveData returns an empty string on success, so this line ends at the file name
            // unless an error text follows it.
            string sError = DataLog.SaveData(dataTAC, Path.Combine(sDir, "datalog.txt"), "1.0.0");
            Console.WriteLine("DataLog saved to datalog.txt{0}", sError);
            Console.WriteLine("Registers saved to registers.csv: {0}", dataTAC.SaveRegisters(Path.Combine(sDir, "registers.csv")));

            dataTAC.EndCom();
            Console.WriteLine("par.bin saved: {0} bytes", new FileInfo(sParBin).Length);
        }
    }
}
