/*
 * Keeps one Settings object as XML in the per-user application data folder. GetFromFile reads it
 * back, and SaveToFile overwrites it and returns whether the write worked. Both build the same
 * path from UserAppDataPath and the file-name constant.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

[Serializable()]
public class Settings
{ 
    public const string optionsFileName = "Settings.dat";

    public string port="";
    public int baud=9600;
    public int delay=500;
    public double longitude=0;
    public double latitude=0;
}

public class Serializer
{
    public static object GetFromFile()
    {
        string filename = Application.UserAppDataPath + "\\" + Settings.optionsFileName;
        // A missing file yields null instead of throwing, so callers must fall back to the field
        // defaults.
        if (!File.Exists(filename)) return null;

        XmlSerializer serializer = new XmlSerializer(typeof(Settings));
        FileStream stream = File.Open(filename, FileMode.Open,FileAccess.Read);

        try
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // Prohibiting DTDs and nulling the resolver keeps the reader from resolving any
            // external entities.
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;
            XmlReader reader = XmlReader.Create(stream, readerSettings);
            object o = serializer.Deserialize(reader);
            stream.Close();
            return o;
        }
        catch (Exception e)
        {
            // A malformed or unreadable file also yields null, the same result as a missing file.
            stream.Close();
            return null;
        }
    }

    public static bool SaveToFile(object o)
    {
        string filename = Application.UserAppDataPath+"\\" + Settings.optionsFileName;

        // Create truncates any existing file first, so the earlier contents are gone even if
        // serialization then fails.
        FileStream stream = File.Open(filename, FileMode.Create, FileAccess.Write);
        XmlSerializer serializer = new XmlSerializer(typeof(Settings));

        try
        {
            serializer.Serialize(stream, o);
            stream.Close();
            return true;
        }
        catch (Exception e)
        {
            stream.Close();
            MessageBox.Show("Failed to save settings due to:\n" + e.Message);
            return false;
        }
    }
}
