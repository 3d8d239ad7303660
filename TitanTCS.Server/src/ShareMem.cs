/*
 * Shares a TcsInfo snapshot between processes through a memory-mapped temp file, one file per port
 * name. Create sizes the file and writes an initialised struct, and Open maps a file that already
 * exists. Write stamps InitCount as 1 before copying the struct to offset zero, and Read accepts
 * only a stamped snapshot, so data from Create alone or from a blank file is refused.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace ASCOM.TitanTCS
{
    public struct TcsInfo
    {
        public ObservatoryInfo obs;
        public MountInfo mount;
        public MountConfig mountconfig;

        public int BoardVersion;

        /// <summary>
        /// ShareMem.Write sets this to 1, and ShareMem.Read rejects any snapshot where it differs.
        /// </summary>
        public int InitCount;

        public void Init()
        {
            obs.Init();
            mount.Init();
            mountconfig.Init();
            BoardVersion = 0;
        }

        /// <summary>
        /// Divides mountconfig.MaxSpeedRA by 240 with a floor of 1; for example 120 gives 0.5,
        /// which is raised to 1.0, and 960 gives 4.0.
        /// </summary>
        public double MaxDegSpeedRA()
        {
            double degspeed = mountconfig.MaxSpeedRA / 240.0;
            if (degspeed < 1.0)
                degspeed = 1.0;
            return degspeed;
        }

        /// <summary>
        /// Same rule as MaxDegSpeedRA, applied to mountconfig.MaxSpeedDEC.
        /// </summary>
        public double MaxDegSpeedDEC()
        {
            double degspeed = mountconfig.MaxSpeedDEC / 240.0;
            if (degspeed < 1.0)
                degspeed = 1.0;
            return degspeed;
        }
    }

    public class ShareMem
    {
        MemoryMappedFile mmf;
        MemoryMappedViewAccessor accessor;

        private FileLogger fl;

        public ShareMem(FileLogger fl)
        {
            this.fl = fl;
            mmf = null;
            accessor = null;
        }


        // a file in the temp folder for the port : a map over a file is seen by the other process too
        private string getfilename(string port)
        {
            // Characters that are invalid in file names become underscores; for example
            // "/dev/ttyUSB0" becomes "TitanTCS._dev_ttyUSB0.shm".
            return Path.Combine(Path.GetTempPath(), "TitanTCS." + string.Join("_", port.Split(Path.GetInvalidFileNameChars())) + ".shm");
        }

        private static MemoryMappedFile MapFile(string filename, long size)
        {
            // A positive size creates the file if needed and sets its length, while size zero only
            // opens an existing file, so Open throws when Create has not run; FileShare.ReadWrite
            // lets both processes hold the file.
            var stream = new FileStream(filename, size > 0 ? FileMode.OpenOrCreate : FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            if (size > 0)
                stream.SetLength(size);
            // Capacity zero maps the file at its current length, and leaveOpen false closes the
            // stream when the mapping is disposed.
            return MemoryMappedFile.CreateFromFile(stream, null, size, MemoryMappedFileAccess.ReadWrite, null, HandleInheritability.None, false);
        }

        public void Create(string portname)
        {
            var filename = getfilename(portname);

            try
            {
                // The 2000 bytes must hold TcsInfo at offset zero; if the struct is larger the
                // write throws, and the exception is caught and logged.
                mmf = MapFile(filename, 2000);
                accessor = mmf.CreateViewAccessor();

                // Init our structure:
                TcsInfo info = new TcsInfo();
                info.obs.Init();
                info.mount.Init();
                info.mountconfig.Init();

                // InitCount is still 0 here, so Read rejects this state until Write runs.
                accessor.Write(0, ref info);
            }
            catch(Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        public void Open(string portname)
        {
            string filename = getfilename(portname);

            try
            {
                mmf = MapFile(filename, 0);

                accessor = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
            }
            catch(Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
        }

        public bool IsOpened()
        {
            return mmf != null;
        }

        public void Close()
        {
            if (accessor != null)
            {
                accessor.Dispose();
                accessor = null;
            }
            if (mmf != null)
            {
                mmf.Dispose();
                mmf = null;
            }
        }

        public bool Read(ref TcsInfo info)
        {
            TcsInfo info2 = new TcsInfo();

            try
            {
                if (accessor != null)
                {
                    info2.InitCount = 0;
                    accessor.Flush();
                    accessor.Read(0, out info2);
                    accessor.Flush();
                    // Any value other than 1, such as the 0 left by Create, leaves info unchanged
                    // and returns false.
                    if (info2.InitCount != 1)
                    {
                        fl.WriteLine(LogType.API, "ERROR :ShareMem.Read() 1");
                        return false;
                    }
                    info = info2;
                    return true;
                }
                else
                    fl.WriteLine(LogType.API, "ERROR :ShareMem.Read() 2");
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
            return false;
        }

        public bool Write(ref TcsInfo info)
        {
            try
            {
                if (accessor != null)
                {            
                    // Because the struct is passed by ref, the caller's copy is stamped as well.
                    info.InitCount = 1;
                    accessor.Flush();
                    accessor.Write(0, ref info);
                    accessor.Flush();

                    return true;
                }
                fl.WriteLine(LogType.API, "ERROR :ShareMem.Write()");
            }
            catch (Exception exc)
            {
                fl.WriteLine(LogType.API, "Exception : {0}", exc.ToString());
            }
            return false;
        }
    }

}
