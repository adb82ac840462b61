using System;
using System.Collections;
using System.IO;

namespace RalveLor
{
    /// <summary>
    /// Decodes a received transfer (the hex string that ClassSerialCom collects) into its trigger
    /// and readings, and writes them as a CSV report.
    /// </summary>
    class ClassResults
    {
        private int Trigger;
        private ArrayList Values = new ArrayList();
        private string ReportFilename;

        /// <summary>
        /// Walks the frame as com_DataReceived does: start marker, device block, optional 0a block,
        /// then the 1E block with trigger and payload length, followed by the readings.
        /// </summary>
        public void Crack(string bytesHex)
        {
            string startReadingHex = "ffd5d5d5";
            string blockInfo = "0a";
            string blockinfo2 = "1e";
            const int blockLength = 4;
            Trigger = 0;
            Values.Clear();

            // bytes before the start marker are skipped
            int index = ClassSerialCom.IndexOfHex(bytesHex, startReadingHex);
            // the tail of a frame whose start was missed (port opened mid-transfer) holds no readings
            if (index < 0)
                return;
            byte blockcount = Convert.ToByte(bytesHex.Substring(index + startReadingHex.Length, blockLength / 2), 16);
            index = (blockcount * blockLength / 2) + index + startReadingHex.Length + 2;

            if (bytesHex.Substring(index, blockInfo.Length) == blockInfo)
            {
                byte blockcount2 = Convert.ToByte(bytesHex.Substring(index + blockInfo.Length, blockLength / 2), 16);
                index = (blockcount2 * blockLength / 2) + index + 4;
            }
            if (bytesHex.Substring(index, blockinfo2.Length) == blockinfo2)
            {
                Trigger = Convert.ToInt16(bytesHex.Substring(index + blockinfo2.Length, blockLength), 16);
                int BlocklaengeByte = Convert.ToUInt16(bytesHex.Substring(index + blockinfo2.Length + blockLength, blockLength), 16);
                index = index + blockinfo2.Length + 2 * blockLength;
                // each reading is a 16-bit value, 4 hex characters
                for (int i = 0; i < BlocklaengeByte / 2; i++)
                    Values.Add(Convert.ToInt16(bytesHex.Substring(index + i * blockLength, blockLength), 16));
            }
        }

        /// <summary>
        /// Writes a new report for each transfer into the temp folder.
        /// </summary>
        public void DumpCsv()
        {
            ReportFilename = Path.Combine(Path.GetTempPath(), "RalveLor_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            using (StreamWriter w = new StreamWriter(ReportFilename))
            {
                w.WriteLine("Trigger;" + Trigger);
                w.WriteLine("Nr;Wert");
                for (int i = 0; i < Values.Count; i++)
                    w.WriteLine((i + 1) + ";" + Values[i]);
            }
        }

        public string GetReportFilename()
        {
            return ReportFilename;
        }
    }
}
