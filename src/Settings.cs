/*
 * Keeps the main window's bounds and state and reads or writes them as XML with XmlSerializer.
 * Load and Save both open Settings.xml in the current directory, and switch to a Keppi folder
 * under APPDATA when that open fails with an access or IO error. Load must run before the
 * properties are read, since until then they hold default struct values.
 */
using System;
using System.IO;
using System.Windows;
using System.Xml.Serialization;

namespace Keppi
{
    public class Settings
    {
        public Rect WindowBounds
        {
            get { return m_settings.WindowBounds; }
            set { m_settings.WindowBounds = value; }
        }

        public WindowState WindowState
        {
            get { return m_settings.WindowState; }
            set { m_settings.WindowState = value; }
        }

        private const string FILENAME = "Settings.xml";
        
        private SettingsStruct m_settings;

        public void Load()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SettingsStruct));
            using (FileStream file = OpenSettingsFile())
            {
                // OpenOrCreate leaves an empty file when none existed; the defaults below are set
                // in memory only and reach the file on the next Save.
                if (file.Length == 0)
                {
                    // Settings file was just created; use default values
                    WindowBounds = new Rect
                    {
                        Location = new Point { X = Double.NaN, Y = Double.NaN },
                        Size = VisualizationWindow.DEFAULT_SIZE
                    };
                    WindowState = WindowState.Normal;
                }
                else
                {
                    m_settings = (SettingsStruct) serializer.Deserialize(file);
                }
            }
        }

        public void Save()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SettingsStruct));
            using (FileStream file = OpenSettingsFile())
            {
                // Truncating first keeps leftover bytes from a longer earlier file out of the new
                // XML.
                file.SetLength(0);
                serializer.Serialize(file, m_settings);
            }
        }

        private static FileStream OpenSettingsFile()
        {
            try
            {
                return new FileStream(FILENAME, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
            catch (UnauthorizedAccessException)
            {
                return OpenAppDataSettingsFile();
            }
            catch (IOException)
            {
                return OpenAppDataSettingsFile();
            }
        }

        private static FileStream OpenAppDataSettingsFile()
        {
            // CreateSubdirectory returns the existing folder when it is already there.
            DirectoryInfo appData = new DirectoryInfo(Environment.GetEnvironmentVariable("APPDATA"));
            DirectoryInfo keppiDir = appData.CreateSubdirectory("Keppi");
            return new FileStream(String.Format("{0}\\{1}", keppiDir, FILENAME), FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        /// <summary>
        /// Public fields let XmlSerializer write and read both values.
        /// </summary>
        public struct SettingsStruct
        {
            public Rect WindowBounds;
            public WindowState WindowState;
        }
    }
}
