/*
 * Opens a raw CD image of 2352-byte sectors, reads the ISO 9660 primary volume descriptor from
 * sector 16 and the records of the root directory, and lets a caller list, inspect, delete or
 * replace root files. The constructor must run first: it fills the static ECC tables, records the
 * image path and parses the root records into dirs, whose indexes are the soe argument of later
 * calls. Replacing a file goes through createSector_mode1, which regenerates header, EDC and ECC
 * for each written sector, and then rewrites the directory sector the same way. When the new file
 * needs more sectors, overwritefile moves every later sector, updates their directory records and
 * the volume size, and, if opencue was called, shifts the CUE sheet's INDEX times by the same
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace CD_nanika
{
    /// <summary>
    /// Holds the image path, the primary volume descriptor sector, the root directory's record and
    /// its parsed entries; an entry's position in dirs is the same position returnfiles reports, so
    /// a list index can be passed straight back as soe.
    /// </summary>
    class CDimage
    {
        public bool debugmode = false;

        /// <summary>
        /// Parses the CUE sheet at filepath and can rewrite its INDEX times in place; all times are
        /// counted in CD frames of 1/75 second, one frame per sector.
        /// </summary>
        class cueFile{
            private string filepath;
            /// <summary>
            /// Converts minutes, seconds and frames into a frame count as c + 75·b + 4500·a, so
            /// 01:02:03 gives 3 + 150 + 4500 = 4653.
            /// </summary>
            public int henka(int a,int b,int c){
                return c+b*75+ a*75*60;
            }
            /// <summary>
            /// INDEX 01 start of each accepted track, in file order.
            /// </summary>
            public List<int> index = new List<int>();

            public cueFile(string cuef){
                filepath=cuef;
                // -1 means no accepted TRACK line is pending; any other value only marks that the
                // next INDEX 01 line belongs to a MODE1/2352, MODE2/2352 or AUDIO track, after
                // which it returns to -1. Tracks of other types leave it at -1, so their INDEX 01
                // lines are not collected.
                int mode=-1;
                foreach(string line in File.ReadLines(cuef)){
                    if(mode==-1){
                        if(line.Contains("TRACK")){
                            if(line.Contains("MODE1/2352")){
                                mode=0;
                            }else if(line.Contains("MODE2/2352")){
                                mode=1;
                            }else if(line.Contains("AUDIO")){
                                mode=2;
                            }
                        }
                    }else if(line.Contains("INDEX 01")){
                        char[] delimiter = ":".ToCharArray ();
                        string[] words = line.Split(delimiter);
                        // For "INDEX 01 00:02:00" the split gives "INDEX 01 00", "02" and "00";
                        // the last two characters of the first part are the minutes, so the stored
                        // value is 150.
                        index.Add(henka(int.Parse(words[0].Substring(words[0].Length-2, 2)),int.Parse(words[1]),int.Parse(words[2])));
                        mode=-1;
                    }
                }
            }

            /// <summary>
            /// Adds sectorDelta frames to every INDEX time at or after firstMovedSector and saves
            /// the file; a zero delta returns before the file is even read.
            /// </summary>
            public void shiftIndexes(long firstMovedSector, long sectorDelta){
                if(sectorDelta==0){return;}
                string[] lines=File.ReadAllLines(filepath);
                // Groups 2 to 4 hold the two-digit minutes, seconds and frames; groups 1 and 5
                // keep the text around them, so only the time changes on a rewritten line.
                var regex= new System.Text.RegularExpressions.Regex(@"^(\s*INDEX\s+\d+\s+)(\d{2}):(\d{2}):(\d{2})(.*)$",System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                for(int i=0;i<lines.Length;i++){
                    var m=regex.Match(lines[i]);
                    if(!m.Success){continue;}

                    long sec=henka(int.Parse(m.Groups[2].Value),int.Parse(m.Groups[3].Value),int.Parse(m.Groups[4].Value));
                    // Times before the moved region keep their value, since the sectors they point
                    // to did not move.
                    if(sec<firstMovedSector){continue;}

                    sec+=sectorDelta;
                    // Splits the shifted count back into mm:ss:ff; 45000 frames plus a delta of 5
                    // gives 45005, which is 10:00:05.
                    long mm=sec/(60*75);sec%=(60*75);
                    long ss=sec/75;
                    long ff=sec%75;
                    lines[i]=m.Groups[1].Value+mm.ToString("D2")+":"+ss.ToString("D2")+":"+ff.ToString("D2")+m.Groups[5].Value;
                }
                // Writes every line back, including those the regex left untouched.
                File.WriteAllLines(filepath,lines);
            }
        }

        /// <summary>
        /// Parsed copy of one ISO 9660 directory record taken from a raw sector buffer; the
        /// both-endian location and size fields are kept as byte arrays so overwriteDiretory can
        /// rebuild the record after either value is changed.
        /// </summary>
        class directries{
            byte byteRecNum;
            byte exrecnum;
            byte flags;
            byte fileunissize;
            byte id_length;
            public byte[]identifer;
            /// <summary>
            /// Offset of the record inside the raw 2352-byte directory sector, counting the 16 sync
            /// and header bytes, so adding it to the sector's file position addresses the record
            /// directly; deletefile subtracts 16 to index the 2048-byte data area.
            /// </summary>
            public int thispoint;


            /// <summary>
            /// First sector of the file, read from the little-endian half of the location field.
            /// </summary>
            public long bytefirstsecnum;

            /// <summary>
            /// File size in bytes, read from the little-endian half of the size field.
            /// </summary>
            public long dirlength;

            byte[] fileFirstSecnum_both = new byte[8];
            byte[] fileDirLeng_num_both = new byte[8];
            byte[] timestanp = new byte[7];
            byte[] seq_both = {0b00000001,0b00000000,0b00000000,0b00000001};
            byte[] unspecfield = new byte[0];

            /// <summary>
            /// Reads the record starting at dirRec[a]: byte 0 is the record length, 2 to 9 the
            /// location, 10 to 17 the size, 18 to 24 the date, 25 the flags, 26 the unit size, 28
            /// to 31 the sequence number, 32 the identifier length and 33 onward the identifier;
            /// whatever remains up to the record length is kept in unspecfield.
            /// </summary>
            public directries(byte[] dirRec,int a){
                thispoint=a;
                byteRecNum=dirRec[a];
                exrecnum=dirRec[a+1];
                bytefirstsecnum=BitConverter.ToUInt32(dirRec,a+2);
                for(int i=0;i<8;i++){
                    if(i<7){
                        timestanp[i]=dirRec[a+i+18];
                    }
                    fileFirstSecnum_both[i]=dirRec[a+i+2];
                    fileDirLeng_num_both[i]=dirRec[a+i+10];
                }
                flags=dirRec[a+25];
                fileunissize=dirRec[a+26];

                for(int i=0;i<4;i++){
                    seq_both[i]=dirRec[a+i+28];
                }
                dirlength=BitConverter.ToUInt32(dirRec,a+10);

                id_length=dirRec[a+32];
                identifer=new byte[id_length];
                for(int i=0;i<id_length;i++){
                    identifer[i]=dirRec[i+a+33];
                }
                // calcunsleng reads byteRecNum and identifer, so it has to run after both are set.
                calcunsleng(dirRec);
                for(int i=0;i<unspecfield.Length;i++){
                    unspecfield[i]=dirRec[a+33+id_length+i];
                }
                
            }

            /// <summary>
            /// Stores a new size and encodes it little-endian in bytes 0 to 3 and big-endian in
            /// bytes 4 to 7 of the both-endian field; 0x12345 becomes 45 23 01 00 00 01 23 45.
            /// Nothing is written to the image here.
            /// </summary>
            public void overwriteLength(long length){
                dirlength=length;
                for(int i=0;i<4;i++){
                    fileDirLeng_num_both[i]=(byte)(length%256);
                    fileDirLeng_num_both[7-i]=(byte)(length%256);
                    length/=256;
                }
            }
            /// <summary>
            /// True only for a directory entry other than the self and parent entries: flag bit 1
            /// must be set, and a one-byte identifier of 0 or 1 marks those two special entries.
            /// </summary>
            public bool isSubDirectory(){
                if((flags&2)==0){return false;}
                if(identifer.Length==1){
                    if(identifer[0]==0 || identifer[0]==1){return false;}
                }
                return true;
            }
            /// <summary>
            /// Same both-endian encoding as overwriteLength, applied to the start sector.
            /// </summary>
            public void overwritefirstSec(long secnum){
                bytefirstsecnum=secnum;
                for(int i=0;i<4;i++){
                    fileFirstSecnum_both[i]=(byte)(secnum%256);
                    fileFirstSecnum_both[7-i]=(byte)(secnum%256);
                    secnum/=256;
                }
            }

            /// <summary>
            /// Rebuilds the record as byteRecNum bytes in the layout the constructor read; the
            /// unspecfield bytes go at the very end of the record, so padding after the identifier
            /// is kept.
            /// </summary>
            public byte[] overwriteDiretory(){
                byte[] sou=new byte[byteRecNum];
                sou[0]=byteRecNum;
                sou[1]=exrecnum;
                for(int i=0;i<8;i++){
                    if(i<7){
                        sou[i+18]=timestanp[i];
                    }
                    sou[i+2]=fileFirstSecnum_both[i];
                    sou[i+10]=fileDirLeng_num_both[i];
                }
                sou[25]=flags;
                sou[26]=fileunissize;

                for(int i=0;i<4;i++){
                    sou[i+28]=seq_both[i];
                }

                sou[32]=id_length;
                for(int i=0;i<id_length;i++){
                    sou[i+33]=identifer[i];
                }
                for(int i=0;i<unspecfield.Length;i++){
                    sou[byteRecNum-unspecfield.Length+i]=unspecfield[i];
                }
                return sou;
            }

            /// <summary>
            /// Bytes after the identifier: record length minus the 33 fixed bytes minus the
            /// identifier length, or an empty array when nothing remains.
            /// </summary>
            public void calcunsleng(byte[] dirRec){
                if(byteRecNum-(33+identifer.Length)>0){
                    unspecfield=new byte[byteRecNum-(33+identifer.Length)];
                }else{
                    unspecfield=new byte[0];
                }
            }
        }

        /// <summary>
        /// Stays null until opencue runs; overwritefile shifts CUE times only when it is set.
        /// </summary>
        cueFile cue=null;

        public void opencue(string cuef){
            cue=new cueFile(cuef);
        }

        /// <summary>
        /// システムエリアのセクタの4byteと一緒にセクタ番号を送ると、それ以降の時間を返せる
        /// </summary>
        /// <param name="b">システムエリアにある4byte</param>
        string returnPlusSector(byte[] b){
            // Adds one frame to a packed-BCD minute:second:frame address in place and returns it
            // as "MM:SS:FF". A frame ending in 9 jumps by 7 (0x09 to 0x10), frame 0x74 wraps to 0
            // and carries into the seconds, and seconds 0x59 wrap to 0 and carry into the minutes,
            // so 00:02:74 becomes 00:03:00. The caller's array keeps the incremented bytes.
            if(b[2]%16==9){
                b[2]+=7;
            }else if(b[2]==0b01110100){
                b[2]=0;
                if(b[1]==0b01011001){
                    b[1]=0;
                    if(b[0]%16==9){
                        b[0]+=7; 
                    }else{
                        b[0]++;
                    }
                }else if(b[1]%16==9){
                    b[1]+=7;
                }else{
                    b[1]++;
                }
            }else{
                b[2]++;
            }
            return b[0].ToString("X2")+":"+b[1].ToString("X2")+":"+b[2].ToString("X2");
        }
        /// <summary>
        /// Subtracts one frame and two seconds from a packed-BCD address in place. When the seconds
        /// drop below zero they wrap to 0xFE or 0xFF, which the test catches, and subtracting 0xA6
        /// turns them into 0x58 or 0x59 while borrowing a minute; otherwise a low nibble above 9
        /// loses 6, so 0x10 minus 2 (0x0E) becomes 0x08.
        /// </summary>
        byte[] returnMinus2Sector(byte[] b){
            
                b[2]-=1;
            
            b[1]-=2;
            if(b[1]>0b01100000){
                b[1]-=0xA6;
                b[0]-=1;
                if(b[0]%16>9){
                    b[0]-=6; 
                }

            }else if(b[1]%16>9){
                b[1]-=6;
            }
            return b;
        }
    
        /// <summary>
        /// Scans from the last sector backwards, keeping only sectors whose header address equals
        /// the address expected at that position. The first match with mode byte 2 fills slot 2
        /// with its address plus one frame and slot 1 with that value minus two seconds; the next
        /// match with mode byte 1 fills slot 0 with its address plus one frame and stops the scan.
        /// Slots not reached stay null.
        /// </summary>
        public string[] returnFirstSector(){
            FileStream fs=File.OpenRead(cdfilepath);
            string[] finishbyte;
            try
            {
                // Counts whole 2352-byte sectors only; a partial trailing sector is not scanned.
                int max=(int)fs.Length/2352;
                byte[] buffer = new byte[4];
                finishbyte=new string[3];
                int n=0;
                for(int i=max-1;i>0;i--){
                    fs.Seek(i*2352+12, SeekOrigin.Begin);
                    fs.Read(buffer, 0, 4);
                    // The header stores minute, second, frame, while returnSectorPlus2 returns
                    // frame, second, minute, hence the crossed indexes in the test.
                    byte[] plus2=returnSectorPlus2(i);
                    if(buffer[0]==plus2[2] && buffer[1]==plus2[1] && buffer[2]==plus2[0]){
                        if(n==0 && buffer[3]==2){
                            finishbyte[2]=returnPlusSector(buffer);
                            // buffer already holds the incremented address, so the
                            // minus-one-frame, minus-two-seconds step and the following
                            // plus-one-frame leave slot 1 exactly two seconds before slot 2.
                            finishbyte[1]=returnPlusSector(returnMinus2Sector(buffer));
                            n++;
                        }else if(n!=0  && buffer[3]==1){

                            finishbyte[0]=returnPlusSector(buffer);
                            break;
                        }
                    }
                }
            }finally
            {
                fs.Close();
            }
            return finishbyte;
        }
        /// <summary>
        /// Raw 2352 bytes of sector 16, where ISO 9660 places the primary volume descriptor; its
        /// data starts at offset 16, so every descriptor field is read here 16 bytes further on
        /// than its offset in the standard.
        /// </summary>
        byte[] firstsector;
        int filefirstsectornum;
        private void getfirstsector(){
            
            filefirstsectornum=BitConverter.ToInt32(firstsector,150);

            totalSecNum=BitConverter.ToInt64(firstsector,96);

            // Offset 156 is descriptor offset 140, the little-endian location of the type L path
            // table; offset 164 is descriptor offset 148, the type M path table, which is stored
            // big-endian and so is byte-swapped.
            pathtablerecordL=BitConverter.ToInt32(firstsector,156);
            pathtablerecordM=reverseEndian4(BitConverter.ToInt32(firstsector,164));
            Console.WriteLine(pathtablerecordL.ToString("X8"));

        }
        int pathtablerecordL;
        int pathtablerecordM;
        /// <summary>
        /// Reverses the byte order of a; 0x00001300 becomes 0x00130000.
        /// </summary>
        int reverseEndian4(int a){
            // abcd
            // dcba
            return (a>>24) + (a>>16)%0x100*0x100 +  (a>>8)%0x100*0x10000 +(a%0x100 <<24);
        }
        /// <summary>
        /// Root directory record at raw offset 172 of sector 16 (descriptor offset 156). Byte 2 is
        /// the least significant byte of the root's sector number, and every directory seek here
        /// multiplies only that byte by 2352, so the root directory must lie below sector 256, and
        /// only its first sector is ever read or written.
        /// </summary>
        byte[] rootDirRecord = new byte[34];

        long totalSecNum;
        List<directries> dirs;

        public CDimage(string filepath){


            // Fills the static tables that createSector_mode1 and the ECC methods rely on, before
            // any sector can be built.
            Prep_ECC();   

            cdfilepath=filepath;
            FileStream fs=File.OpenRead(filepath);
            try
            {
                dirs = new List<directries>();

                firstsector = new byte[2352];
                fs.Seek((2352*16), SeekOrigin.Begin);
                fs.Read(firstsector, 0, 2352);

                byte[] temp2 = new byte[9042]; 
                fs.Seek((2352*16)+172, SeekOrigin.Begin);
                fs.Read(rootDirRecord,0,34);
                fs.Seek(2352*rootDirRecord[2], SeekOrigin.Begin);
                fs.Read(temp2,0,2352);
                // The walk starts after the 16 sync and header bytes and advances by each record's
                // length byte; a zero length ends it, and since only 2352 bytes are read into the
                // larger buffer, the zeroed remainder ends the walk at the latest.
                for(int a=16;a<temp2.Length;a+=temp2[a]){
                    if(temp2[a]==0){
                        break;
                    }
                    dirs.Add(new directries(temp2,a));
                }
                
                getfirstsector();
            }
            finally
            {
                fs.Close();
            }
        }

        /// <summary>
        /// Returns each root entry's identifier decoded as ASCII, in dirs order; the self and
        /// parent entries each show as a single control character.
        /// </summary>
        public object[] returnfiles(){
            List<object> a =new List<object>();
            foreach (var item in dirs)
            {
                a.Add(Encoding.ASCII.GetString(item.identifer));
            }
            return a.ToArray();
        }
        /// <summary>
        /// Bytes 56 to 87 of the raw sector, the 32-byte volume identifier at descriptor offset 40.
        /// </summary>
        byte[] getCDname(byte[] cd){
            return copybyte(cd,56,32);
        }
        byte[] copybyte(byte[] from,int soe,int afterlength){
            byte[] returner=new byte[afterlength];
            for(int i=0;i<afterlength;i++){
                returner[i]=from[soe+i];
            }
            return returner;
        }


        /// <summary>
        /// Decodes the volume identifier with code page 932 (Shift_JIS); trailing padding stays in
        /// the string.
        /// </summary>
        public string returntitle(){
            Encoding enc = Encoding.GetEncoding(932);
            byte[] cdn=getCDname(firstsector);
            return enc.GetString(cdn);
        }

        /// <summary>
        /// Compares sector counts, not bytes, so a file that grows only within its last partly used
        /// sector does not count as longer.
        /// </summary>
        public bool isfilelonger(int soe,long filesize){
            return returnfilesectornum(filesize)>returnfilesectornum(dirs[soe].dirlength);
        }

        /// <summary>
        /// Removes a root entry by shifting later records in the root's first directory sector back
        /// over it and rewriting that sector with a fresh header, EDC and ECC; the file's data
        /// sectors are not touched. The in-memory list is then trimmed and later offsets reduced by
        /// the removed length, so each still points at its moved record.
        /// </summary>
        public void deletefile(int soe){
            FileStream fs2 = File.Open(cdfilepath, FileMode.Open);
            try{
                byte[] dirsector=new byte[2048];
                int start=dirs[soe].thispoint-16;
                // The +16 skips sync and header, so dirsector holds only the 2048 data bytes,
                // matching start.
                fs2.Seek(2352*rootDirRecord[2]+16, SeekOrigin.Begin);
                fs2.Read(dirsector,0,2048);
                int len=dirsector[start];
                // Moves everything after the record back by len, then zeroes the last len bytes so
                // no second copy of the final record is left at the end.
                Array.Copy(dirsector,start+len,dirsector,start,2048-start-len);
                Array.Clear(dirsector,2048-len,len);
                fs2.Seek(2352*rootDirRecord[2], SeekOrigin.Begin);
                // The address passed is the sector number plus 150, the two-second offset between
                // an image position and its header address.
                fs2.Write(createSector_mode1(dirsector,rootDirRecord[2]+150),0,2352);
                dirs.RemoveAt(soe);
                for(int i=soe;i<dirs.Count;i++){
                    dirs[i].thispoint-=len;
                }
            }finally{
                fs2.Close();
            }
        }

        /// <summary>
        /// Eleven bytes, 00 then ten FF; the twelfth sync byte, 00, comes from the zeroed array the
        /// caller copies into.
        /// </summary>
        private byte[] createsync(){
            byte[] a={0,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff,0xff};
            return a;
        }

        /// <summary>
        /// Packs a value from 0 to 99 as BCD with the tens in the high nibble: 59 becomes 0x59.
        /// </summary>
        byte return10byte(int secnum){            
            if(secnum>9){
                int a=secnum%10;
                return (byte)((secnum/10*16)+a);
            }else{
                return (byte)secnum;
            }
        }

        public byte[] moveSector(byte[] by,int secnum){
            by[14]=return10byte(secnum % 75);
            secnum/=75;
            by[13]=return10byte(secnum % 60);
            secnum/=60;

            by[12]=return10byte(secnum % 60);
            secnum/=60;
            by[11]=return10byte(secnum % 60);
            
            
            by[15]=1;

            by = calcEDC_mode1(by);
            
            return by;
        }

        


        /// <summary>
        /// Returns the BCD header address expected for image sector secnum, as frame, second,
        /// minute, with the two-second offset added to the seconds before they are split. Sector 16
        /// gives 0x16, 0x02, 0x00, that is header 00:02:16.
        /// </summary>
        public byte[] returnSectorPlus2(int secnum){
            byte[] returnbyte=new byte[4];

            //00:02:00 = 150
            returnbyte[0]=return10byte((secnum)%75 );
            secnum/=75;
            secnum+=2;
            returnbyte[1]=return10byte((secnum)%60 );
            secnum/=60;

            returnbyte[2]=return10byte((secnum)%100 );
            secnum/=60;
            returnbyte[3]=return10byte((secnum)%60 );
            
            return returnbyte;
        }
        /// <summary>
        /// The same BCD split without the two-second offset, with a fourth byte taken after a
        /// further division by 60.
        /// </summary>
        public byte[] returnSector(int secnum){
            byte[] returnbyte=new byte[4];

            returnbyte[0]=return10byte((secnum)%75);
            secnum/=75;
            returnbyte[1]=return10byte((secnum)%60);
            secnum/=60;

            returnbyte[2]=return10byte((secnum)%60);
            secnum/=60;
            returnbyte[3]=return10byte((secnum)%60);
            
            return returnbyte;
        }

        /// <summary>
        /// Builds a complete Mode 1 sector: sync, header with the BCD address and mode 1, the data
        /// at 16, EDC over the first 2064 bytes at 2064, eight zero bytes and 276 ECC bytes at
        /// 2076. secnum must already include the 150 offset; 166 gives frame 16, second 2, minute
        /// 0.
        /// </summary>
        public byte[] createSector_mode1(byte[] by,int secnum){
            
            byte[] returnbyte=new byte[2352];
            returnbyte[14]=return10byte(secnum % 75);
            secnum/=75;
            returnbyte[13]=return10byte(secnum % 60);
            secnum/=60;

            returnbyte[12]=return10byte(secnum % 100);
            
            
            returnbyte[15]=1;
            createsync().CopyTo(returnbyte,0);
            by.CopyTo(returnbyte,16);
            // The EDC goes in before the ECC, because the ECC covers the EDC bytes.
            calcEDC_mode1(returnbyte).CopyTo(returnbyte,2064);
            returnbyte=ECC_Populate(returnbyte,0,new byte[276],2076,false);
            return returnbyte;
        }

        /// <summary>
        /// Mode 2 sector: sync and a header with mode 2, then 2336 bytes copied unchanged,
        /// subheader included; only a Form 2 sector gets a recalculated EDC at 2348.
        /// </summary>
        public byte[] createSector_mode2(byte[] by,int secnum){
            byte[] returnbyte=new byte[2352];
            returnbyte[14]=return10byte(secnum % 75);
            secnum/=75;
            returnbyte[13]=return10byte(secnum % 60);
            secnum/=60;

            returnbyte[12]=return10byte(secnum % 100);
            returnbyte[15]=2;
            createsync().CopyTo(returnbyte,0);
            by.CopyTo(returnbyte,16);
            if((returnbyte[18]&0x20)!=0){ //Form 2 のみ EDC を書く (Form 1 の EDC と ECC はアドレスに依らない)
                calcEDC_mode2(returnbyte).CopyTo(returnbyte,2348);
            }

            return returnbyte;
        }

        /// <summary>
        /// Replaces root entry soe with the contents of filepath, written as Mode 1 sectors from
        /// the entry's start sector. Returns true when the user declines or the growth is aborted,
        /// and false after writing or after an exception, which is reported in a message box. A
        /// file needing more sectors grows the image and moves every later sector; otherwise it is
        /// written in place.
        /// </summary>
        public bool overwritefile(int soe,string filepath){
            FileStream fs = File.OpenRead(filepath);
            FileStream fs2 = File.Open(cdfilepath, FileMode.Open);
            try{
                
                byte[] read=new byte[2048];
                

                if(isfilelonger(soe,fs.Length)){
                    //ファイルが長い場合
                    
                    if(System.Windows.Forms.MessageBox.Show("セクタ数が元ファイルより多くなります。\nイメージを拡張して置き換えますか？\n事前に BIN と CUE のバックアップを取ってください。","確認",MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)==DialogResult.Yes){
                        // kizonlen and shinlen are the old and new sector counts, tblsectorsa the
                        // growth and moveSec the first sector after the old file. A file at sector
                        // 300 growing from 10 to 13 sectors gives a growth of 3 and moveSec 310,
                        // so sector 500 moves to 503.
                        long kizonlen=returnfilesectornum(dirs[soe].dirlength);
                        long shinlen=returnfilesectornum(fs.Length);
                        long tblsectorsa=shinlen-kizonlen;
                        long moveSec=dirs[soe].bytefirstsecnum+kizonlen;

                        // 修正対象ファイルの末尾セクタを取る (自身が最終セクタの場合、以降に未使用セクタがある場合もある)
                        if(dirs.Any(d => d.isSubDirectory()))
                        {
                            System.Windows.Forms.MessageBox.Show("サブディレクトリを含むイメージの拡張には未対応です。\nPath Table も更新する必要があるため、処理を中止しました。","確認");
                            return true;
                        }


                        int mode=3;
                        byte[] b;
                        // Walks from the last sector downward, so each sector is read before the
                        // shift can overwrite it; every destination lies above its source.
                        for(long fs2pos=(fs2.Length/2352)-1;fs2pos>=moveSec;fs2pos--){
                            byte[] buffer2 = new byte[4];
                            fs2.Seek((fs2pos*2352+12), SeekOrigin.Begin);
                            fs2.Read(buffer2, 0, 4);
                            var plus2=returnSectorPlus2((int)fs2pos);
                            // mode 3 means no Mode 1 or Mode 2 sector with a matching address has
                            // been met yet; until then only matching sectors are rebuilt and the
                            // rest are copied byte for byte. Once mode is 1 or 2, every lower
                            // sector is rebuilt whatever its header says.
                            if((buffer2[0]==plus2[2] && buffer2[1]==plus2[1] && buffer2[2]==plus2[0] )||mode<=2){

                                // Once mode becomes 1 it stays 1, so every sector below is rebuilt
                                // as Mode 1 from its 2048 data bytes.
                                if(buffer2[3]==1 || mode==1){
                                    mode=1;
                                    b = new byte[2048];
                                    fs2.Seek((fs2pos*2352+16), SeekOrigin.Begin);
                                    fs2.Read(b, 0, 2048);

                                    fs2.Seek((fs2pos*2352+tblsectorsa*2352), SeekOrigin.Begin);
                                    // The new address is the destination position plus 150, so
                                    // header, EDC and ECC fit the sector's new place.
                                    fs2.Write(createSector_mode1(b,(int)(fs2pos+tblsectorsa+150)),0,2352);
                                }else if(buffer2[3]==2 || mode==2){
                                    // Mode 2 holds until a sector with a Mode 1 header is met,
                                    // which switches mode to 1.
                                    mode=2;
                                    b = new byte[2336];
                                    fs2.Seek((fs2pos*2352+16), SeekOrigin.Begin);
                                    fs2.Read(b, 0, 2336);

                                    fs2.Seek((fs2pos*2352+tblsectorsa*2352), SeekOrigin.Begin);
                                    fs2.Write(createSector_mode2(b,(int)(fs2pos+tblsectorsa+150)),0,2352);
                                }else{
                                    // A matching header with a mode byte other than 1 or 2 is
                                    // copied raw.
                                    b = new byte[2352];
                                    fs2.Seek((fs2pos*2352), SeekOrigin.Begin);
                                    fs2.Read(b, 0, 2352);

                                    fs2.Seek((fs2pos*2352+tblsectorsa*2352), SeekOrigin.Begin);
                                    fs2.Write(b,0,2352);
                                }
                            }else{
                                b = new byte[2352];
                                fs2.Seek((fs2pos*2352), SeekOrigin.Begin);
                                fs2.Read(b, 0, 2352);

                                fs2.Seek((fs2pos*2352+tblsectorsa*2352), SeekOrigin.Begin);
                                fs2.Write(b,0,2352);
                            }
                        }

                        //上書き
                        //まず今のファイルから
                        for(long i=0;i<shinlen;i++){
                            // Each chunk is read into a fresh zeroed buffer, so the last partial
                            // sector of the new file is padded with zeros.
                            fs2.Seek((dirs[soe].bytefirstsecnum+i)*2352, SeekOrigin.Begin);
                            int valuesa =((int)dirs[soe].bytefirstsecnum+150+(int)i);
                            fs.Seek(i*2048, SeekOrigin.Begin);
                            read = new byte[2048];
                            fs.Read(read, 0, 2048);
                            byte[] bin3 = createSector_mode1(read,valuesa);
                            fs2.Write(bin3,0,2352);

                        }
                        
                        //パスの更新
                        for(int i=0;i<dirs.Count;i++){
                            // Entries starting at or after moveSec get their start raised by the
                            // growth; their records are written raw here, and the sector's EDC and
                            // ECC are regenerated below.
                            if(dirs[i].bytefirstsecnum>=moveSec){
                                dirs[i].overwritefirstSec(dirs[i].bytefirstsecnum+tblsectorsa);
                                byte[] bin=dirs[i].overwriteDiretory();
                                // thispoint already counts the 16 header bytes, so this lands on
                                // the record inside the raw sector.
                                fs2.Seek(2352*rootDirRecord[2]+dirs[i].thispoint, SeekOrigin.Begin);
                                fs2.Write(bin,0,bin.Length);
                            }
                        }
                        //パス対象物
                        dirs[soe].overwriteLength(fs.Length);
                        {

                            // After the target's record is written, the whole data area is read
                            // back and rewritten as one sector, which also regenerates EDC and ECC
                            // for the records written raw above.
                            byte[] bin=dirs[soe].overwriteDiretory();
                            byte[] dirsector=new byte[2048];
                            fs2.Seek(2352*rootDirRecord[2]+dirs[soe].thispoint, SeekOrigin.Begin);
                            fs2.Write(bin,0,bin.Length);
                            fs2.Seek(2352*rootDirRecord[2]+16, SeekOrigin.Begin);
                            fs2.Read(dirsector,0,2048);
                            fs2.Seek(2352*rootDirRecord[2], SeekOrigin.Begin);
                            fs2.Write(createSector_mode1(dirsector,rootDirRecord[2]+150),0,2352);

                        }
                        //全体の先頭とセクタ数を変更
                        fs2.Seek((37648), SeekOrigin.Begin);
                        // 37648 is 16·2352 + 16, the data area of sector 16; its bytes 80 to 87
                        // are the both-endian volume space size, set to the number of whole
                        // sectors in the grown image.
                        fs2.Read(read, 0, 2048);
                        int footersec=(int)(fs2.Length/2352);
                        for(int i=0;i<4;i++){
                            read[80+i]=(byte)(footersec%256);
                            //4byte
                            read[87-i]=(byte)(footersec%256);

                            footersec/=256;
                        }
                        fs2.Seek((37632), SeekOrigin.Begin);
                        // 166 is sector 16 plus the 150 offset.
                        byte[] bin2=createSector_mode1(read,166);
                        fs2.Write(bin2,0,2352);


                        fs2.Flush();

                        if(cue!=null){ //CUE指定がされてたら移動したアドレスを書き込む
                            // moveSec and tblsectorsa are compared with and added to CUE times in
                            // frames, one frame per sector.
                            cue.shiftIndexes(moveSec,tblsectorsa);
                        }


                        
                        return false;
                    }else{
                        return true;
                    }

                }else if(System.Windows.Forms.MessageBox.Show(returnfiles()[soe]?.ToString()+"に"+filepath+"を上書きします。\nよろしいですか？","確認",MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)==DialogResult.No){
                    
                    return true;
                }else{
                    // The new file fits the old sector count, so its sectors are overwritten in
                    // place from the start sector.
                    long shinlen=returnfilesectornum(fs.Length);
                    for(long i=0;i<shinlen;i++){
                        fs2.Seek((dirs[soe].bytefirstsecnum+i)*2352, SeekOrigin.Begin);

                        int valuesa =((int)dirs[soe].bytefirstsecnum+150+(int)i);
                        fs.Seek(i*2048, SeekOrigin.Begin);
                        read = new byte[2048];
                        fs.Read(read, 0, 2048);

                        byte[] bin = createSector_mode1(read,valuesa);

                        fs2.Write(bin,0,2352);
                    }
                    if(returnfilesectornum(fs.Length)<returnfilesectornum(dirs[soe].dirlength)){ //新ファイルセクタ数が現ファイルセクタ数より少ない場合
                        
                        if(System.Windows.Forms.MessageBox.Show("元ファイルよりセクタが少なくなっています。\n元ファイルのセクタ数を維持しますか？","確認",MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation,MessageBoxDefaultButton.Button2)==DialogResult.Yes){//元ファイルのセクタ数を維持するかの判定
                            // Fills the sectors the new file no longer uses with zero data in
                            // valid Mode 1 sectors, so the recorded length can stay the old value.
                            for(long i=returnfilesectornum(fs.Length);i<returnfilesectornum(dirs[soe].dirlength);i++){
                                int valuesa =((int)dirs[soe].bytefirstsecnum+150+(int)i);
                                byte[] read2 = new byte[2048];
                                byte[] bin = createSector_mode1(read2,valuesa);
                                fs2.Seek((dirs[soe].bytefirstsecnum+i)*2352, SeekOrigin.Begin);
                                fs2.Write(bin,0,2352);
                            }
                            // Passing the current length re-encodes it unchanged.
                            dirs[soe].overwriteLength(dirs[soe].dirlength);
                        }else{
                            dirs[soe].overwriteLength(fs.Length);
                        }

                    }else{
                        dirs[soe].overwriteLength(fs.Length);
                    }
                    {

                        // Writes the record, then regenerates the directory sector's EDC and ECC
                        // as the growth path does.
                        byte[] bin=dirs[soe].overwriteDiretory();
                        byte[] dirsector=new byte[2048];
                        fs2.Seek(2352*rootDirRecord[2]+dirs[soe].thispoint, SeekOrigin.Begin);
                        fs2.Write(bin,0,bin.Length);
                        fs2.Seek(2352*rootDirRecord[2]+16, SeekOrigin.Begin);
                        fs2.Read(dirsector,0,2048);
                        fs2.Seek(2352*rootDirRecord[2], SeekOrigin.Begin);
                        fs2.Write(createSector_mode1(dirsector,rootDirRecord[2]+150),0,2352);

                    }
                    fs2.Flush();
                }
            }catch{
                System.Windows.Forms.MessageBox.Show("なにかしらのエラーが出ました。");
            }finally{
                fs.Close();
                fs2.Close();
            }
            return false;
        }



        /// <summary>
        /// CD-ROM EDC, a 32-bit CRC fed byte by byte through multiply, over bytes 0 to 0x80F (sync,
        /// header and data, 2064 bytes); the result is returned least significant byte first, the
        /// order in which it is stored in the sector.
        /// </summary>
        private byte[] calcEDC_mode1(byte[] sector)
        {
            byte[] resultup = new byte[4] ;
            ulong a;
            ulong result = 0;
            for (int i = 0; i < 0x810; i++)
            {
                a = sector[i];
                result = multiply(a, result);
            }
            resultup[0] = (byte)( result        & 0xFF);
            resultup[1] = (byte)((result >> 8 ) & 0xFF);
            resultup[2] = (byte)((result >> 16) & 0xFF);
            resultup[3] = (byte)((result >> 24) & 0xFF);
            return resultup;
        }

        /// <summary>
        /// The same CRC over bytes 16 to 2347, the subheader and user data of a Form 2 sector,
        /// leaving out sync and header.
        /// </summary>
        private byte[] calcEDC_mode2(byte[] sector)
        {
            byte[] resultup = new byte[4] ;
            ulong a;
            ulong result = 0;
            for (int i = 0x10; i < 0x930-4; i++)
            {
                a = sector[i];
                result = multiply(a, result);
            }
            resultup[0] = (byte)( result        & 0xFF);
            resultup[1] = (byte)((result >> 8 ) & 0xFF);
            resultup[2] = (byte)((result >> 16) & 0xFF);
            resultup[3] = (byte)((result >> 24) & 0xFF);
            return resultup;
        }
        
        /// <summary>
        /// Folds one byte into the CRC: XOR it into the low bits, then shift right eight times,
        /// XORing 0xD8018001, the bit-reversed CD-ROM EDC polynomial, whenever a 1 bit falls out.
        /// </summary>
        private ulong multiply(ulong a, ulong b)
        {
            b = b ^ a;
            for (int i = 0; i < 8; i++)
            {
                int carry = (int)(b & 1);
                b >>= 1;
                if (carry == 1)
                    b ^= 0xD8018001;
            }
            return b;
        }



        /// <summary>
        /// Precompute multiplication/division tables for ECC (mode 1) calculation.
        /// This will improve performance of only those operatoins, which use ECC.
        /// 
        /// mul2tab used for multiplication with 2, div3tab used for division by 3.
        /// </summary>
        private static void Prep_ECC() {
            for (int i = 0; i < 0x100; ++i) {
                // Doubling in GF(256) reduced by 0x11D: shifting 0x80 left gives 0x100, and XOR
                // with 0x11D leaves 0x1D.
                int k = (i * 2) ^ ((i & 0x80) != 0 ? 0x11D : 0);
                mul2tab[i] = (byte)k;
            }

            for (int i = 0; i < 0x100; ++i) {
                // mul2tab[i] ^ i is 3·i in the field, so storing i at that index builds the
                // inverse of multiplying by 3.
                byte b = (byte)i, c = (byte)(mul2tab[i] ^ i);
                div3tab[c] = b;
            }
        }


        /// <summary>
        /// Calculate ECC P/Q bytes for given address. Address is calculated individually
        /// on the scale of a 86x26 lookup table.
        /// </summary>
        /// <param name="data">Data to be populated</param>
        /// <param name="base_offset">Base offset to be used</param>
        /// <param name="addr_offset">Current address offset in lookup table</param>
        /// <param name="addr_add">Offset multiplier (86 for P calculation, 88 for Q calculation)</param>
        /// <param name="todo">Number of bytes to process (0x18 for P calculation, 0x2B for Q calculation)</param>
        /// <param name="p0">Output for first ECC byte</param>
        /// <param name="p1">Output for second ECC byte</param>
        public static void CalcECC(byte[] data, int base_offset, int addr_offset, int addr_add, int todo, out byte p0, out byte p1) {
            byte a = 0, b = 0;

            for (int i = 0; i < todo; ++i) {
                addr_offset %= (86 * 26);

                byte data_n = data[base_offset + addr_offset];
                addr_offset += addr_add;

                b ^= data_n;
                a ^= data_n;
                a = mul2tab[a];
            }

            // The two parity bytes are solved from both sums, with division by 3 through div3tab
            // and p1 following from p0 by XOR with b. Both tables are all zeros until Prep_ECC has
            // run, which the CDimage constructor does.
            p0 = div3tab[mul2tab[a] ^ b];
            p1 = (byte)(p0 ^ b);
        }


        /// <summary>
        /// Populates a 2352 sized sector with ECC codewords in place. The sector must
        /// have its sync pattern, header and data in place.
        /// </summary>
        /// <param name="src">Source packet</param>
        /// <param name="src_offset">Source packet offset (zero for 2352 byte array)</param>
        /// <param name="dest">Not used</param>
        /// <param name="dest_offset">Offset in the source packet where the P and Q codewords are written</param>
        public static byte[] ECC_Populate(byte[] src, int src_offset, byte[] dest, int dest_offset, bool zeroSectorAddress) {
            // ECC coverage starts at the header, 12 bytes in, so with src_offset 0 the 2236
            // covered bytes run from the header through the end of the P parity.
            src_offset += 12;

            byte[] header = new byte[4];
            for (int i = 0; i < 4; i++)
            {
                header[i]=src[12+i];
            }

            // P
            for (int i = 0; i < 0x56; ++i) {
                // P: 86 columns of 24 bytes spaced 86 apart, covering header, data, EDC and the
                // zero bytes; p0 goes to dest_offset + i and p1 86 further on. P is written before
                // Q because Q's diagonals run through the P bytes.
                int addr_offset = i;
                CalcECC(src, src_offset, addr_offset, 0x56, 0x18, out byte p0, out byte p1);
                src[dest_offset + 0 + i] = p0;
                src[dest_offset + 0 + i + 0x56] = p1;
            }

            // Q
            for (int i = 0; i < 0x1A; ++i) {
                for (int j = 0; j < 2; ++j) {
                    // Q: 26 pairs of diagonals of 43 bytes stepping 88, one row plus two columns;
                    // the 52 p0 bytes start 172 bytes in, after P, and the 52 p1 bytes follow
                    // them.
                    int addr_offset = (i * 0x56) + j;
                    CalcECC(src, src_offset, addr_offset, 0x58, 0x2B, out byte p0, out byte p1);
                    src[dest_offset + (0x56 * 2) + i * 2 + j] = p0;
                    src[dest_offset + (0x56 * 2) + i * 2 + j + (0x1A * 2)] = p1;
                }
            }
            // Puts back the header bytes copied at the start.
            for (int i = 0; i < 4; i++)
                src[12+i]=header[i];

            return src;
        }

        /// <summary>
        /// Three display strings: start sector, byte size and sector count, each with thousands
        /// separators.
        /// </summary>
        public string[] returnfileinfo(int soe){
            return new List<string>(){"LBA:"+dirs[soe].bytefirstsecnum.ToString("#,0"),dirs[soe].dirlength.ToString("#,0")+" byte(s)",returnfilesectornum(dirs[soe].dirlength).ToString("#,0")+" sector(s)"}.ToArray();
        }

        /// <summary>
        /// バイト数[byte]を受け取りセクタ数を返す
        /// </summary>
        private long returnfilesectornum(long b){
            if(b<=0)return 0;
            // Rounds up to 2048-byte sectors: 2048 gives 1 and 2049 gives 2.
            return (b+0x7ff)/0x800;
        }

        // Precomputed lookup tables
        private static byte[] mul2tab = new byte[0x100];
        /// <summary>
        /// Static, so shared by every instance; filled by Prep_ECC and indexed by CalcECC.
        /// </summary>
        private static byte[] div3tab = new byte[0x100];

        /// <summary>
        /// Path of the BIN image, set in the constructor; each read or write method opens this path
        /// again.
        /// </summary>
        public string cdfilepath;

        /// <summary>
        /// Field sizes add up to one raw sector: 12 + 4 + 2048 + 4 + 8 + 276 = 2352.
        /// </summary>
        class mode1Sector
        {
            public byte[] sync   = new byte[12];
            public byte[] header = new byte[4];
            public byte[] data   = new byte[2048]; 
            public byte[] edc    = new byte[4];
            public byte[] blank  = new byte[8];
            public byte[] ecc    = new byte[276];
        }

        /// <summary>
        /// 12 + 4 + 2336 = 2352, the subheader counted as part of data.
        /// </summary>
        class mode2Sector
        {
            public byte[] sync = new byte[12];
            public byte[] header= new byte[4];
            public byte[] data = new byte[2336];
        }

        // Audio sector is quite simple, since there is no headers (so no appended headers aswell)
        class audio
        {
            public byte[] data = new byte[2352];
        }
    }
}
