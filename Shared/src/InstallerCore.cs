/*
 * Checks that a disc, given either as an ISO9660 image or as a folder of its files, holds the
 * expected USA executable, matched by name, exact size and SHA-256, then copies that ELF's
 * loadable segments into a flat memory image. Install ties these together. It validates the ISO
 * and extracts a zip payload into a staging folder beside the destination. It writes the memory
 * image and a full copy of the ISO there, and only then moves the stage into place and optionally
 * adds a shortcut. A failure or cancellation before the move deletes the stage.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;

internal static class InstallerCore
{
    /// <summary>
    /// Uppercase hex with no dashes, the form produced by BitConverter.ToString after removing "-";
    /// the size is checked first, so a file of the wrong size is never hashed.
    /// </summary>
    internal const string ElfHash="38ECEBD6965C2F74EC8973F538781506BF3A2CFAD86F908DEB6C5D585D528301";
    internal const int ElfSize=3248756;
    /// <summary>
    /// BuildImage requires the loaded segments to cover exactly ImageBase to ImageBase+ImageSize;
    /// index 0 of the returned array is address ImageBase.
    /// </summary>
    internal const uint ImageBase=0x00100000;
    internal const int ImageSize=3983180;
    const int Sector=2048;
    /// <summary>
    /// Absolute byte offset and length of one file extent inside the ISO.
    /// </summary>
    struct Entry{internal long Offset;internal int Length;}

    static uint U32(byte[] b,int p){return BitConverter.ToUInt32(b,p);}
    /// <summary>
    /// The check is written as offset&gt;Length-length so that offset+length cannot overflow; the
    /// loop is needed because Stream.Read may return fewer bytes than requested.
    /// </summary>
    static byte[] Read(Stream s,long offset,int length)
    {
        if(offset<0||length<0||offset>s.Length-length)throw new InvalidDataException("The ISO is truncated or has an invalid file extent.");
        byte[] buffer=new byte[length];
        s.Position=offset;
        int done=0;
        while(done<length)
        {
            int n=s.Read(buffer,done,length-done);
            if(n==0)throw new EndOfStreamException("The ISO could not be read completely.");
            done+=n;
        }
        return buffer;
    }
    /// <summary>
    /// Walks ISO9660 directory records, whose first byte is the record length; the name length is
    /// at byte 32, the name starts at byte 33, and the ";1" version suffix is dropped before the
    /// case-insensitive compare.
    /// </summary>
    static Entry Find(Stream iso,byte[] directory,string name)
    {
        int pos=0;
        while(pos<directory.Length)
        {
            int recordLength=directory[pos];
            // A zero length byte is sector padding, so jump to the next 2048-byte boundary, for
            // example pos 2100 becomes 4096.
            if(recordLength==0){pos=((pos/Sector)+1)*Sector;continue;}
            if(recordLength<34||pos+recordLength>directory.Length||(pos%Sector)+recordLength>Sector)throw new InvalidDataException("The ISO directory is damaged.");
            int nameLength=directory[pos+32];
            if(33+nameLength>recordLength)throw new InvalidDataException("Invalid ISO file name.");
            string entry=Encoding.ASCII.GetString(directory,pos+33,nameLength).Split(';')[0];
            if(string.Equals(entry,name,StringComparison.OrdinalIgnoreCase))
            {
                // Flag bits 0x02 (directory) and 0x80 (multi-extent) are rejected, so the result
                // is always one contiguous file.
                if((directory[pos+25]&0x82)!=0)throw new InvalidDataException("Unsupported ISO file layout for "+name);
                // Extent start sector at byte 2 plus the extended-attribute length at byte 1,
                // times 2048.
                long offset=((long)U32(directory,pos+2)+directory[pos+1])*Sector;
                uint size=U32(directory,pos+10);
                if(size>int.MaxValue||offset>iso.Length-size)throw new InvalidDataException("Invalid ISO file extent.");
                return new Entry{Offset=offset,Length=(int)size};
            }
            pos+=recordLength;
        }
        throw new InvalidDataException("This is not the supported Ace Combat 04 USA ISO: missing "+name+".");
    }
    internal static byte[] ValidateIso(Stream iso)
    {
        return BuildImage(IsoElf(iso));
    }
    internal static byte[] IsoElf(Stream iso)
    {
        // The primary volume descriptor sits in sector 16, so at least 17 whole sectors are
        // needed.
        if(iso.Length<Sector*17||iso.Length%Sector!=0)throw new InvalidDataException("Select an uncompressed ISO with 2048-byte sectors.");
        byte[] pvd=Read(iso,16L*Sector,Sector);
        // Descriptor type 1, identifier "CD001", version 1, a logical block size of 2048, and a
        // declared volume size that fits in the file.
        if(pvd[0]!=1||Encoding.ASCII.GetString(pvd,1,5)!="CD001"||pvd[6]!=1||BitConverter.ToUInt16(pvd,128)!=Sector||(long)U32(pvd,80)*Sector>iso.Length)throw new InvalidDataException("The file is not a complete ISO9660 game disc.");
        // The root directory record is embedded in the descriptor, giving its extent at byte 158,
        // its extended-attribute length at 157 and its size at 166; sizes above 4 MiB are
        // rejected.
        uint rootSize=U32(pvd,166);if(rootSize<34||rootSize>4194304)throw new InvalidDataException("Invalid ISO root directory.");
        byte[] root=Read(iso,((long)U32(pvd,158)+pvd[157])*Sector,(int)rootSize);
        Entry cnfEntry=Find(iso,root,"SYSTEM.CNF");if(cnfEntry.Length>65536)throw new InvalidDataException("Invalid SYSTEM.CNF.");
        string cnf=Encoding.ASCII.GetString(Read(iso,cnfEntry.Offset,cnfEntry.Length));
        // Any occurrence of the executable name anywhere in SYSTEM.CNF is accepted.
        if(cnf.IndexOf("SLUS_201.52",StringComparison.OrdinalIgnoreCase)<0)throw new InvalidDataException("This region or revision is unsupported. Use the USA disc (SLUS-20152).");
        Entry elfEntry=Find(iso,root,"SLUS_201.52");if(elfEntry.Length!=ElfSize)throw new InvalidDataException("The game executable has an unsupported size. Use an unmodified USA ISO.");
        byte[] exe=Read(iso,elfEntry.Offset,elfEntry.Length);
        using(SHA256 sha=SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(exe)).Replace("-","");if(hash!=ElfHash)throw new InvalidDataException("The game executable does not match SLUS-20152. Modified or different-revision ISOs are not supported.");}
        return exe;
    }

    internal static byte[] ValidateDiscFolder(string dir)
    {
        return BuildImage(FolderElf(dir));
    }

    /// <summary>
    /// Same checks as IsoElf, applied to loose files in the folder's top level.
    /// </summary>
    internal static byte[] FolderElf(string dir)
    {
        string cnf=Path.Combine(dir,"SYSTEM.CNF"), exe=Path.Combine(dir,"SLUS_201.52");
        if(!File.Exists(cnf)||!File.Exists(exe))throw new InvalidDataException("This folder does not hold the Ace Combat 04 USA disc files (SYSTEM.CNF, SLUS_201.52).");
        if(File.ReadAllText(cnf).IndexOf("SLUS_201.52",StringComparison.OrdinalIgnoreCase)<0)throw new InvalidDataException("This region or revision is unsupported. Use the USA disc (SLUS-20152).");
        byte[] data=File.ReadAllBytes(exe);
        if(data.Length!=ElfSize)throw new InvalidDataException("The game executable has an unsupported size. Use an unmodified USA disc.");
        using(SHA256 sha=SHA256.Create()){string hash=BitConverter.ToString(sha.ComputeHash(data)).Replace("-","");if(hash!=ElfHash)throw new InvalidDataException("The game executable does not match SLUS-20152. Modified or different-revision discs are not supported.");}
        return data;
    }

    internal static byte[] ValidateDisc(string path){return BuildImage(DiscElf(path));}

    internal static byte[] DiscElf(string path)
    {
        // An existing directory is treated as extracted disc files, and anything else is opened as
        // an ISO image.
        if(Directory.Exists(path))return FolderElf(path);
        using(FileStream iso=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))return IsoElf(iso);
    }

    internal static byte[] BuildImage(byte[] elf)
    {
        // ELF magic, 32-bit class, little-endian data and e_machine 8 (MIPS).
        if(elf.Length<52||elf[0]!=0x7f||Encoding.ASCII.GetString(elf,1,3)!="ELF"||elf[4]!=1||elf[5]!=1||BitConverter.ToUInt16(elf,18)!=8)throw new InvalidDataException("Invalid game ELF.");
        // e_phoff, e_phentsize and e_phnum from the 32-bit ELF header.
        uint phoff=U32(elf,28);int phentsize=BitConverter.ToUInt16(elf,42),phnum=BitConverter.ToUInt16(elf,44);
        if(phentsize<32||phnum==0||phoff+(long)phentsize*phnum>elf.Length)throw new InvalidDataException("Invalid ELF program headers.");
        byte[] ram=new byte[ImageSize];uint lowest=uint.MaxValue;long highest=0;
        for(int i=0;i<phnum;i++)
        {
            // checked makes a huge header offset throw OverflowException instead of wrapping.
            int ph=checked((int)phoff+phentsize*i);
            // Only PT_LOAD segments with a nonzero memory size are copied; bytes between fileSize
            // and memSize stay zero because the new array is zero-filled.
            if(U32(elf,ph)!=1||U32(elf,ph+20)==0)continue;
            uint off=U32(elf,ph+4),vaddr=U32(elf,ph+8),fileSize=U32(elf,ph+16),memSize=U32(elf,ph+20);
            if(fileSize>memSize||vaddr<ImageBase||(long)vaddr+memSize>ImageBase+ImageSize||(long)off+fileSize>elf.Length)throw new InvalidDataException("The ELF load layout is unsupported.");
            Buffer.BlockCopy(elf,(int)off,ram,(int)vaddr-(int)ImageBase,(int)fileSize);
            lowest=Math.Min(lowest,vaddr);highest=Math.Max(highest,(long)vaddr+memSize);
        }
        // Together with the bounds check above, this forces the union of segments to start at
        // exactly ImageBase and end at exactly ImageBase+ImageSize.
        if(lowest!=ImageBase||highest!=ImageBase+ImageSize)throw new InvalidDataException("The game's memory layout does not match this runtime.");
        return ram;
    }

    internal static string SafeTarget(string root,string relative)
    {
        // The trailing separator stops a sibling such as "stage2" from passing the prefix test for
        // "stage".
        string rootFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        string target=Path.GetFullPath(Path.Combine(rootFull,relative));
        if(!target.StartsWith(rootFull,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("The installer contains an invalid payload path.");
        return target;
    }

    internal static void Extract(Stream payload,string stage,CancellationToken cancel)
    {
        // leaveOpen is true, so the payload stream stays open for the caller.
        using(ZipArchive zip=new ZipArchive(payload,ZipArchiveMode.Read,true))
        {
            foreach(ZipArchiveEntry entry in zip.Entries)
            {
                cancel.ThrowIfCancellationRequested();
                string target=SafeTarget(stage,entry.FullName.Replace('/',Path.DirectorySeparatorChar));
                // Zip names ending in "/" are directories; FileMode.CreateNew throws if a file is
                // written twice.
                if(entry.FullName.EndsWith("/"))Directory.CreateDirectory(target);
                else{Directory.CreateDirectory(Path.GetDirectoryName(target));using(Stream src=entry.Open())using(FileStream dst=new FileStream(target,FileMode.CreateNew))src.CopyTo(dst);}
            }
        }
    }

    /// <summary>
    /// Late-bound WScript.Shell automation; the finally releases both COM objects even when a call
    /// throws.
    /// </summary>
    internal static void CreateShortcut(string path,string destination)
    {
        object shell=null; object shortcut=null;
        try{
            shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell",true));
            shortcut=shell.GetType().InvokeMember("CreateShortcut",System.Reflection.BindingFlags.InvokeMethod,null,shell,new object[]{path});
            Type s=shortcut.GetType();
            s.InvokeMember("TargetPath",System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{Path.Combine(destination,"Ace Combat 04.exe")});
            s.InvokeMember("WorkingDirectory",System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{destination});
            s.InvokeMember("IconLocation",System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{Path.Combine(destination,"Ace Combat 04.exe")+",0"});
            s.InvokeMember("Description",System.Reflection.BindingFlags.SetProperty,null,shortcut,new object[]{"Ace Combat 04: Shattered Skies - PC Port"});
            s.InvokeMember("Save",System.Reflection.BindingFlags.InvokeMethod,null,shortcut,null);
        }finally{if(shortcut!=null)Marshal.FinalReleaseComObject(shortcut);if(shell!=null)Marshal.FinalReleaseComObject(shell);}
    }

    internal static void Install(string isoPath,string destination,string shortcutPath,Stream payload,Action<int,string> progress,CancellationToken cancel)
    {
        // The trimmed path makes GetDirectoryName return the real parent; a drive root such as
        // "C:\" yields no parent and is rejected.
        destination=Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
        string parent=Path.GetDirectoryName(destination);
        if(string.IsNullOrEmpty(parent)||destination.Length>180)throw new IOException("Choose a game folder with a shorter path, below a drive's root.");
        // An existing but empty folder is allowed; it is deleted non-recursively just before the
        // move.
        if(Directory.Exists(destination)&&Directory.GetFileSystemEntries(destination).Length!=0)throw new IOException("Choose an empty game folder. Existing games and saves will not be overwritten.");
        using(FileStream iso=new FileStream(isoPath,FileMode.Open,FileAccess.Read,FileShare.Read)){
            progress(0,"Checking the USA game disc...");
            byte[] elf=ValidateIso(iso);cancel.ThrowIfCancellationRequested();
            Directory.CreateDirectory(parent);
            DriveInfo di=new DriveInfo(Path.GetPathRoot(destination));
            // Requires the ISO size plus 512 MiB free on the destination drive, because the ISO is
            // copied in full.
            if(di.AvailableFreeSpace < iso.Length + 512L*1024*1024)throw new IOException("There is not enough space for the ISO and game files (about 4 GB required).");
            // The stage is placed in the same parent so Directory.Move stays on one volume.
            string stage=Path.Combine(parent,".ac4-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            bool moved=false;
            try{
                progress(3,"Installing the runtime and shaders...");
                Extract(payload,stage,cancel);
                // Relies on the payload having created the runtime folder.
                File.WriteAllBytes(Path.Combine(stage,"runtime","ps2_image.bin"),elf);
                progress(5,"Importing your ISO...");iso.Position=0;
                using(FileStream dst=new FileStream(Path.Combine(stage,"game.iso"),FileMode.CreateNew)){
                    byte[] buf=new byte[1048576];long done=0;int n;
                    // Progress maps the copy onto 5 to 95 percent, so 2 GB of a 4 GB ISO reports
                    // 5+45=50.
                    while((n=iso.Read(buf,0,buf.Length))>0){cancel.ThrowIfCancellationRequested();dst.Write(buf,0,n);done+=n;progress(5+(int)(90*done/iso.Length),"Importing your ISO...");}
                    // Flush(true) also flushes to disk.
                    dst.Flush(true);
                }
                cancel.ThrowIfCancellationRequested();
                progress(96,"Finishing installation...");
                if(Directory.Exists(destination))Directory.Delete(destination,false);
                Directory.Move(stage,destination);moved=true;
                Directory.CreateDirectory(Path.Combine(destination,"saves"));
            }finally{if(!moved && Directory.Exists(stage))Directory.Delete(stage,true);}
        }
        // A shortcut failure is reported as an IOException, but the installed game is left in
        // place.
        if(!string.IsNullOrEmpty(shortcutPath)){try{CreateShortcut(shortcutPath,destination);}catch(Exception ex){throw new IOException("The game is installed at "+destination+", but the desktop shortcut could not be created. Open Ace Combat 04.exe there. "+ex.Message);}}
        progress(100,"Installed. Your original ISO has not been changed.");
    }
}
