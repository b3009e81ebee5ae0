using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using System.IO;
using System.Resources;
using System.Reflection;

namespace Keppi
{
    class Util
    {
        public static ResourceManager Resources = new ResourceManager("Keppi.TranslationStrings", typeof(Util).Assembly);

        [DllImport(@"GetRefreshRate.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetRefreshRate();

        [DllImport(@"GetMonitorDPI.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint GetMonitorDPI(IntPtr windowHandle);

        public static void PrintDebugString(string baseString, params Object[] args)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(String.Format(baseString, args));
#endif
        }

        public static void CopyWithin<T>(List<T> list, int sourceIndex, int targetIndex, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // A target after the source is copied from the end, so an overlapping source is
                // read before it is overwritten.
                int j = targetIndex > sourceIndex ? count - 1 - i : i;
                list[targetIndex + j] = list[sourceIndex + j];
            }
        }

        public static void ShowError(string message)
        {
            MessageBox.Show(Resources.GetString(message), Resources.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static TSource MinElement<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, TResult> selector) where TResult : IComparable<TResult>
        {
            return source.Aggregate((min, current) =>
            {
                if (selector(current).CompareTo(selector(min)) >= 0)
                {
                    return min;
                }
                else
                {
                    return current;
                }
            });
        }

        public static string GetProcessDirectory()
        {
            return Directory(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
        }

        public static string Directory(string filePath)
        {
            return filePath.Substring(0, filePath.LastIndexOf('\\'));
        }

        public static bool IsWritable(string filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    return true;
                }
            } catch (UnauthorizedAccessException)
            {
                // File is read-only
                return false;
            } catch (IOException)
            {
                // File is missing or held open by another process without write sharing
                return false;
            }
        }
    }
}
