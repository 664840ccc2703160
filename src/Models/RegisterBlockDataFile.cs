/*
 * Appends text lines to the file for one block of one server type, and names that file at the
 * first write after FileName is empty. The writer opened then stays open across calls and is
 * flushed after each line, so the file can be read while polling goes on. Close disposes the
 * writer, and a later write reopens the same file for appending.
 */
using iPackAccessDemoClient.Models.Enums;
using System;
using System.IO;

namespace iPackAccessDemoClient.Models
{
    /// <summary>
    /// The data file of one block of one server type. It is named at its first line, and again
    /// at the first line after FileName is cleared.
    /// </summary>
    public class RegisterBlockDataFile
    {
        private StreamWriter _writer;

        public RegisterBlockDataFile(ModbusServerEnum serverType, string blockDescription)
        {
            this.ServerType = serverType;
            this.BlockDescription = blockDescription;
            this.FileName = string.Empty;
        }

        public ModbusServerEnum ServerType { get; private set; }
        public string BlockDescription { get; private set; }
        public string FileName { get; set; }

        public void WriteLine(string line, string ipFilePart, ModbusConnectionType connectionType)
        {
            if (string.IsNullOrEmpty(this.FileName))
            {
                // Closing first keeps lines for a new name from going through the old writer. The
                // name joins prefix, server type, block and local time to the second, relative to
                // the working directory; for example an RTU Symphonie_PRO block named
                // Configuration gives RTU_Symphonie_PRO_Configuration_ and then the timestamp.
                this.Close();
                string prefix = connectionType == ModbusConnectionType.RTU ? "RTU_" : ipFilePart;
                this.FileName = Path.GetFullPath(string.Format("{0}{1}_{2}_{3:yyyyMMdd_HHmmss}.txt", prefix, this.ServerType, this.BlockDescription, DateTime.Now));
            }
            if (this._writer == null)
            {
                this._writer = new StreamWriter(this.FileName, true);
            }
            this._writer.WriteLine(line);
            this._writer.Flush();
        }

        public void Close()
        {
            if (this._writer != null)
            {
                this._writer.Dispose();
                this._writer = null;
            }
        }
    }
}
