/*
 * Holds a backup file's path, file name and caller-supplied creation time, plus an optional
 * description read from disk.
 */
using System;
using System.IO;

namespace CIMS {
    public class BackupFile {
        public string FullPath {
            get; set;
        }

        public string Name {
            get; set;
        }

        public DateTime CreationTime {
            get; set;
        }
        
        public string Description {
            get; set;
        }

        public BackupFile( string path, DateTime creation_time ) {
            FullPath = path;
            Name = Path.GetFileName( FullPath );
            CreationTime = creation_time;
            // The description file shares the backup's name with a .txt extension; if it is
            // absent, Description stays null.
            string desc_path = Path.ChangeExtension( FullPath, ".txt" );
            if( File.Exists( desc_path ) ) {
                Description = File.ReadAllText( desc_path ).Trim();
            }
        }
    }
}
