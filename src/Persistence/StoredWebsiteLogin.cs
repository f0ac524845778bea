/*
 * Keeps website logins as generic Windows credentials through the advapi32 credential functions,
 * one per connection ID and ROK ID, with the ROK ID as user name and the password as a UTF-16
 * blob. For the default connection ID, reads and deletes also reach two older layouts: the prefix
 * plus ROK ID, and one unscoped legacy target.
 */
using System.Text;

namespace RokAccountNotes.Persistence
{
    public sealed record StoredWebsiteLogin(string RokId, string Password);
    public sealed class WindowsCredentialStore : IWebsiteCredentialStore
    {
        private const string LegacyTargetName = "RokAccountNotes.WebsitePlayerLogin";
        private const string TargetPrefix = "RokAccountNotes.WebsitePlayerLogin.";
        private const uint CredentialTypeGeneric = 1,CredentialPersistLocalMachine = 2;
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        private struct NativeCredential{public uint Flags,Type;public string?TargetName,Comment;public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;public uint CredentialBlobSize;public nint CredentialBlob;public uint Persist,AttributeCount;public nint Attributes;public string?TargetAlias,UserName;}
        [System.Runtime.InteropServices.DllImport("advapi32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]private static extern bool CredWrite(ref NativeCredential credential,uint flags);
        [System.Runtime.InteropServices.DllImport("advapi32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]private static extern bool CredRead(string target,uint type,uint flags,out nint credential);
        [System.Runtime.InteropServices.DllImport("advapi32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]private static extern bool CredDelete(string target,uint type,uint flags);
        [System.Runtime.InteropServices.DllImport("advapi32.dll")]private static extern void CredFree(nint buffer);
        /// <summary>
        /// The overloads without a connection ID all use the same default connection ID.
        /// </summary>
        public void Save(string rokId,string password) => Save("x41-ohana",rokId,password);
        public void Save(string websiteConnectionId,string rokId,string password)
        {
            // The unmanaged copy lives only for the call; the blob size is the UTF-16 byte count,
            // two per character, and the copy is zeroed before being freed, even when CredWrite
            // fails.
            var blob=System.Runtime.InteropServices.Marshal.StringToCoTaskMemUni(password);
            try{var credential=new NativeCredential{Type=CredentialTypeGeneric,TargetName=ScopedTarget(websiteConnectionId,rokId),CredentialBlobSize=(uint)Encoding.Unicode.GetByteCount(password),CredentialBlob=blob,Persist=CredentialPersistLocalMachine,UserName=rokId};if(!CredWrite(ref credential,0))throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error(),"Windows could not store the RokNotes login.");}finally{System.Runtime.InteropServices.Marshal.ZeroFreeCoTaskMemUnicode(blob);}
        }
        public StoredWebsiteLogin? Read(string rokId) => Read("x41-ohana",rokId);
        public StoredWebsiteLogin? Read(string websiteConnectionId,string rokId)
        {
            nint pointer=0;
            // Default connection tries the scoped target, then prefix plus ROK ID, then the legacy
            // target; other connections try only the scoped target.
            if(!CredRead(ScopedTarget(websiteConnectionId,rokId),CredentialTypeGeneric,0,out pointer))
            {
                if(websiteConnectionId=="x41-ohana"&&CredRead(TargetPrefix+rokId,CredentialTypeGeneric,0,out pointer))return ReadPointer(pointer,rokId);
                // A legacy credential found here still passes through ReadPointer, which returns
                // null unless its user name equals rokId.
                if(websiteConnectionId!="x41-ohana"||!CredRead(LegacyTargetName,CredentialTypeGeneric,0,out pointer))return null;
            }
            return ReadPointer(pointer,rokId);
        }
        private static StoredWebsiteLogin? ReadPointer(nint pointer,string rokId)
        {
            // Halving the blob size gives the character count; a blank user name, an empty
            // password or another ROK ID yields null, and CredFree releases the buffer either way.
            try{var credential=System.Runtime.InteropServices.Marshal.PtrToStructure<NativeCredential>(pointer);var password=credential.CredentialBlob==0||credential.CredentialBlobSize==0?"":System.Runtime.InteropServices.Marshal.PtrToStringUni(credential.CredentialBlob,checked((int)credential.CredentialBlobSize)/2)??"";return string.IsNullOrWhiteSpace(credential.UserName)||password.Length==0||credential.UserName!=rokId?null:new StoredWebsiteLogin(credential.UserName!,password);}finally{CredFree(pointer);}
        }
        public void Delete(string rokId) => Delete("x41-ohana",rokId);
        public void Delete(string websiteConnectionId,string rokId)
        {
            // Only error 1168 is tolerated, so deletion goes on to the older layouts; any other
            // failure throws.
            if(!CredDelete(ScopedTarget(websiteConnectionId,rokId),CredentialTypeGeneric,0)){var error=System.Runtime.InteropServices.Marshal.GetLastWin32Error();if(error!=1168)throw new System.ComponentModel.Win32Exception(error,"Windows could not remove the RokNotes login.");}
            if(websiteConnectionId=="x41-ohana")
            {
                // The result is ignored, so a missing older credential is not an error.
                CredDelete(TargetPrefix+rokId,CredentialTypeGeneric,0);
                // The legacy credential is removed only when it belongs to this ROK ID, leaving
                // another account's legacy login in place.
                if(ReadLegacy()?.RokId==rokId)CredDelete(LegacyTargetName,CredentialTypeGeneric,0);
            }
        }
        /// <summary>
        /// For connection c and ROK ID 123 the target is the prefix followed by c.123.
        /// </summary>
        private static string ScopedTarget(string websiteConnectionId,string rokId)=>TargetPrefix+websiteConnectionId+"."+rokId;
        private StoredWebsiteLogin? ReadLegacy()
        {
            if(!CredRead(LegacyTargetName,CredentialTypeGeneric,0,out var pointer))return null;
            // Same decoding as ReadPointer without the ROK ID check, because Delete compares the
            // ID itself.
            try{var credential=System.Runtime.InteropServices.Marshal.PtrToStructure<NativeCredential>(pointer);var password=credential.CredentialBlob==0||credential.CredentialBlobSize==0?"":System.Runtime.InteropServices.Marshal.PtrToStringUni(credential.CredentialBlob,checked((int)credential.CredentialBlobSize)/2)??"";return string.IsNullOrWhiteSpace(credential.UserName)||password.Length==0?null:new StoredWebsiteLogin(credential.UserName!,password);}finally{CredFree(pointer);}
        }
    }
}
