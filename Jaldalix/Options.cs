using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Jaldalix
{
	/// <summary>
	/// The public parameterless constructor and settable public properties are what XmlSerializer
	/// needs to write and read this class.
	/// </summary>
	[System.Serializable]
	public class Options //класс задания опций программы, которые значения регистров сохраняется ба хранить после выключения программы.
	{
		const int numberOfLine = 3;
		const int numberOfColumn = 6;
		/// <summary>
		/// 3 lines by 6 columns gives 18 register slots per array.
		/// </summary>
		static int numberOfInput = numberOfLine * numberOfColumn;

		public string[] Labels { get; set; } //подсказки к регистрам 
		public int[] Address { get; set; } //адрес регистра
		public int[] ReadValues { get; set; } //полученные значения
		public int[] WriteValues { get; set; } //записанные значения
		public string[] Types { get; set; } //типы чтения
		public string PortName { get; set; } // имя порта
		public int DeviceAddress { get; set; } //адрес устройства
		public bool AutomaticReading { get; set; } //переменная автоматического чтения
		public bool SaveChangesOnExit { get; set; } // переменная для сохранения настроек при выходе

		public Options(int count)
		{
			Labels = new string[count];
			Address = new int[count];
			ReadValues = new int[count];
			WriteValues = new int[count];
			Types = new string[count];
			PortName = "COM1";
		}

		public Options() : this(numberOfInput) { }

		public void Save() //сохранение опций в xml 
		{
			XmlSerializer formatter = new XmlSerializer(typeof(Options));

			// Overwrites Options.xml in the current working directory, not beside the executable.
			TextWriter writer = new StreamWriter(@"Options.xml", false);
			formatter.Serialize(writer, this);
			writer.Close();
		}

		public Options Load() //чтение опций из xml
		{
			XmlSerializer formatter = new XmlSerializer(typeof(Options));

			TextReader reader = new StreamReader(@"Options.xml");
			// DTD processing is prohibited and external resolution is turned off while reading the
			// settings file.
			XmlReader xmlReader = XmlReader.Create(reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
			// Returns a new instance and leaves this one unchanged; throws if the file is missing
			// or malformed, and closes the file either way.
			try
			{
				return (Options)formatter.Deserialize(xmlReader);
			}
			finally
			{
				reader.Close();
			}
		}
	}
}
