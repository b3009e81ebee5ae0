/*
 * Writes integers as comma-separated rows to a TextWriter: a comma goes before each value except
 * the first on a line, EndLine ends the row and resets that state, and Dispose disposes the
 * writer.
 */
using System;
using System.IO;

namespace Keppi
{
    class CSVSerializer : IDisposable
    {
        private TextWriter m_writer;
        private bool m_atFirstColumn = true;

        public CSVSerializer(TextWriter writer)
        {
            m_writer = writer;
        }

        public void WriteValue(int value)
        {
            if (!m_atFirstColumn)
            {
                m_writer.Write(',');
            }
            m_writer.Write(value);
            m_atFirstColumn = false;
        }

        public void EndLine()
        {
            m_writer.WriteLine();
            m_atFirstColumn = true;
        }

        void IDisposable.Dispose()
        {
            m_writer.Dispose();
        }
    }
}
