/*
 * Builds a JSON snapshot of the machine's hardware and Windows join state from WMI queries, a
 * device-management registration API and dsregcmd output. Collect starts from the all-unavailable
 * skeleton made by Unknown. It then replaces each field with a collected reading when its own try
 * block succeeds, so a failed section stays an unavailable entry. The reader, binding and serial
 * delegates are parameters, so the same assembly logic can run on supplied rows. Missing and
 * Reading both read the static stamp, so Collect sets it before building any entry.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace AlnoRio.Inventario;
static class HardwareCollector
{
    /// <summary>
    /// Binding treats a zero return as success and passes capacity 0 with a null pointer, so no UPN
    /// text is requested; the DLL is resolved only from System32.
    /// </summary>
    [DllImport("MDMRegistration.dll", CharSet = CharSet.Unicode, ExactSpelling = true)][DefaultDllImportSearchPaths(DllImportSearchPath.System32)][return: MarshalAs(UnmanagedType.I4)]
    static extern int IsDeviceRegisteredWithManagement([MarshalAs(UnmanagedType.Bool)]out bool registered,uint capacity,IntPtr upn);
    /// <summary>
    /// Timestamp shared by every entry of one Collect run; Missing or Reading called before Collect
    /// sets it would carry the previous run's time or an empty string.
    /// </summary>
    static string stamp="";
    /// <summary>
    /// Uses its own local time rather than stamp, so it works outside Collect; the serial entry
    /// also gets three per-source unavailable readings under source_readings.
    /// </summary>
    internal static JsonObject Unknown(string reason="query_failed")
    {
 string time=Protocol.Now();
 JsonObject Missing(string source)=>new(){["status"]="unavailable",["source"]=source,["collected_at"]=time,["reason_code"]=reason};
 var root=new JsonObject{["snapshot_kind"]="full",["collected_at"]=time};
 foreach(var k in new[]{"manufacturer","model","ram_bytes","processor","operating_system","network_interfaces","physical_disks","volumes","windows_binding"})root[k]=Missing("unknown");
 var serial=Missing("unknown");
 serial["source_readings"]=new JsonArray(Missing("bios"),Missing("system_enclosure"),Missing("computer_system_product"));
 root["serial_number"]=serial;
 return root;
    }
    static JsonObject Missing(string source,string reason="query_failed")=>new(){
 ["status"]="unavailable",["source"]=source,["collected_at"]=stamp,["reason_code"]=reason};
    static JsonObject Reading(string source,JsonNode value,bool collection=false)
    {
 var r=new JsonObject{["status"]="collected",["source"]=source,["collected_at"]=stamp,["value"]=value};
 if(collection)r["enumeration_complete"]=true;
 return r;
    }
    /// <summary>
    /// Runs the query with a 4-second timeout and forward-only enumeration, copies the requested
    /// fields into dictionaries and disposes each object. It stops at 128 rows, which the volume
    /// section uses to detect truncation. The filter is appended verbatim after WHERE.
    /// </summary>
    static List<Dictionary<string,object>> Query(string className,string[] fields,string ns="root\\cimv2",string? filter=null)
    {
 var scope=new ManagementScope(ns);var options=new System.Management.EnumerationOptions{ReturnImmediately=true,Rewindable=false,Timeout=TimeSpan.FromSeconds(4)};
 var sql="SELECT "+string.Join(",",fields)+" FROM "+className+(filter==null?"":" WHERE "+filter);
 using var searcher=new ManagementObjectSearcher(scope,new ObjectQuery(sql),options);
 using var all=searcher.Get();var rows=new List<Dictionary<string,object>>();
 foreach(ManagementObject item in all){using(item){var row=new Dictionary<string,object>();foreach(var f in fields)row[f]=item[f];rows.Add(row);if(rows.Count>=128)break;}}
 return rows;
    }
    /// <summary>
    /// Null or missing values become empty; the result is trimmed and then cut, so a 300-character
    /// value keeps its first 250.
    /// </summary>
    static string Text(Dictionary<string,object> row,string key,int limit=250)
    {
 var text=(row.GetValueOrDefault(key)?.ToString()??"").Trim();return text.Length<=limit?text:text[..limit];
    }
    /// <summary>
    /// Missing, null, negative or non-numeric values all yield 0, which callers treat as absent.
    /// </summary>
    static ulong Number(Dictionary<string,object> row,string key)=>ulong.TryParse(row.GetValueOrDefault(key)?.ToString(),out var v)?v:0;
    internal static bool UsableSerial(string text) => SerialNumberCollector.Usable(text);
    /// <summary>
    /// Each class query runs on a thread pool task and is abandoned after 4 seconds by WaitAsync,
    /// which raises a TimeoutException through GetResult.
    /// </summary>
    internal static JsonObject CollectSerial(JsonArray? diagnostics = null)
        => SerialNumberCollector.Collect(
            (cls,field)=>Task.Run(()=>Query(cls,[field]).Select(row=>row.GetValueOrDefault(field)?.ToString()??"").ToArray()).WaitAsync(TimeSpan.FromSeconds(4)).GetAwaiter().GetResult(),
            SerialNumberCollector.RunCommand,SerialNumberCollector.ReadFirmware,diagnostics);
    internal static JsonObject Collect()
        => Collect(Query,Binding,CollectSerial);
    internal static JsonObject Collect(
        Func<string,string[],string,string?,List<Dictionary<string,object>>> reader,
        Func<JsonObject> binding,Func<JsonArray,JsonObject>? serialCollector=null)
    {
 stamp=Protocol.Now();
 // Without a serial collector, the serial reading uses the injected reader and no command runner
 // or firmware reader.
 var root=Unknown();root["collected_at"]=stamp;root["serial_number"]=serialCollector==null
     ? SerialNumberCollector.Collect((cls,field)=>reader(cls,[field],"root\\cimv2",null).Select(row=>row.GetValueOrDefault(field)?.ToString()??""),null,null,null)
     : serialCollector(null!);
 // If Win32_ComputerSystem returns no rows, First throws and the outer catch leaves manufacturer,
 // model and RAM unavailable.
 try
 {
  var computer=reader("Win32_ComputerSystem",["Manufacturer","Model","TotalPhysicalMemory"],"root\\cimv2",null).First();
  foreach(var (target,source)in new[]{("manufacturer","Manufacturer"),("model","Model")})
  {
   var value=Text(computer,source);root[target]=value.Length>0?Reading("Win32_ComputerSystem."+source,JsonValue.Create(value)!):Missing("Win32_ComputerSystem."+source,"empty_value");
  }
  try
  {
   // Capacities are summed as decimal so many modules cannot overflow ulong; two 8589934592-byte
   // modules give 17179869184. A zero total throws, falling back to TotalPhysicalMemory from the
   // computer-system row.
   decimal total=reader("Win32_PhysicalMemory",["Capacity"],"root\\cimv2",null).Sum(x=>(decimal)Number(x,"Capacity"));
   if(total<=0)throw new InvalidDataException();
   root["ram_bytes"]=Reading("Win32_PhysicalMemory.Capacity",JsonValue.Create((ulong)total)!);
  }
  catch{var total=Number(computer,"TotalPhysicalMemory");root["ram_bytes"]=total>0?Reading("Win32_ComputerSystem.TotalPhysicalMemory",JsonValue.Create(total)!):Missing("Win32_ComputerSystem.TotalPhysicalMemory");}
 }catch{}
 try
 {
  string name=Text(reader("Win32_Processor",["Name"],"root\\cimv2",null).First(),"Name");
  if(name.Length>0)root["processor"]=Reading("Win32_Processor",new JsonObject{["name"]=name,["architecture"]=RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()});
 }catch{}
 try
 {
  var os=reader("Win32_OperatingSystem",["Caption","Version","BuildNumber"],"root\\cimv2",null).First();
  string version=Text(os,"Version",100),caption=Text(os,"Caption",100),build=Text(os,"BuildNumber",50);
  // All three fields must be non-empty, otherwise the entry stays unavailable.
  if(version.Length>0&&caption.Length>0&&build.Length>0)root["operating_system"]=Reading("Win32_OperatingSystem",
   new JsonObject{["version"]=version,["edition"]=caption,["build"]=build,
   ["architecture"]=RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()});
 }catch{}
 try
 {
  var adapters=reader("MSFT_NetAdapter",["HardwareInterface","Virtual","InterfaceType","InterfaceGuid","InterfaceIndex","NdisPhysicalMedium","NetworkAddresses","PermanentAddress","MediaConnectState"],"root\\StandardCimv2","HardwareInterface = TRUE AND Virtual = FALSE");
  var items=new JsonArray();
  foreach(var row in adapters.Take(64))
  {
   ulong type=Number(row,"InterfaceType"),medium=Number(row,"NdisPhysicalMedium");
   if(medium==10)continue;
   // Interface type 71 or medium 1 or 9 gives wifi, and type 6 or medium 14 gives ethernet; for
   // example, type 6 with medium 0 is ethernet. Anything else is skipped.
   string transport=type==71||medium==1||medium==9?"wifi":type==6||medium==14?"ethernet":"other";
   if(transport=="other")continue;
   string guid=Text(row,"InterfaceGuid",100);
   // When the GUID is empty, the key falls back to the index, e.g. "if-12".
   var item=new JsonObject{["local_interface_key"]=guid.Length>0?guid:"if-"+Number(row,"InterfaceIndex"),["transport"]=transport,["physical"]=true,
    ["randomization"]=transport=="wifi"?"possible":"unknown"};
   ulong state=Number(row,"MediaConnectState");
   item["connection_state"]=state==1?"connected":state==2?"disconnected":"unknown";
   // The first NetworkAddresses entry that normalizes to a valid MAC wins; a value that is not a
   // string array counts as none.
   var address=(row.GetValueOrDefault("NetworkAddresses") as string[]??Array.Empty<string>()).Select(Mac).FirstOrDefault(x=>x!=null);
   var permanent=Mac(Text(row,"PermanentAddress",100));
   if(address!=null)item["current_mac"]=address;
   if(permanent!=null)item["permanent_mac"]=permanent;
   items.Add(item);
  }
  // Only the first 64 adapters are examined, so more than 64 marks the list incomplete; adapters
  // skipped by type or medium do not.
  root["network_interfaces"]=Reading("MSFT_NetAdapter",items,true);if(adapters.Count>64)root["network_interfaces"]!["enumeration_complete"]=false;
 }catch{}
 try
 {
  var disks=reader("Win32_DiskDrive",["Index","Model","Size","MediaType","InterfaceType"],"root\\cimv2",null);
  var items=new JsonArray();
  // More than 64 disks, or any disk whose size reads as 0, marks the list incomplete; removable
  // disks are skipped without affecting it.
  bool complete=disks.Count<=64;
  foreach(var row in disks.Take(64))
  {
   if(Text(row,"MediaType").Contains("Removable",StringComparison.OrdinalIgnoreCase))continue;
   ulong size=Number(row,"Size");
   if(size==0){complete=false;continue;}
   var disk=new JsonObject{["local_disk_key"]="disk-"+Number(row,"Index"),["capacity_bytes"]=size};
   string model=Text(row,"Model");if(model.Length>0)disk["model"]=model;
   items.Add(disk);
  }
  root["physical_disks"]=Reading("Win32_DiskDrive",items,true);root["physical_disks"]!["enumeration_complete"]=complete;
 }catch{}
 try
 {
  var volumes=reader("Win32_LogicalDisk",["DeviceID","Size","FreeSpace"],"root\\cimv2","DriveType = 3");
  var items=new JsonArray();
  // Query stops at 128 rows, so exactly 128 may mean truncation and is reported as incomplete.
  bool complete=volumes.Count<128;
  foreach(var row in volumes)
  {
   ulong size=Number(row,"Size"),free=Number(row,"FreeSpace");
   string id=Text(row,"DeviceID",100);
   // The null check is needed because Number turns a missing FreeSpace into 0, which would look
   // like a full disk.
   if(size==0||free>size||id.Length==0||row.GetValueOrDefault("FreeSpace")==null){complete=false;continue;}
   items.Add(new JsonObject{["local_volume_key"]=id,["capacity_bytes"]=size,["free_bytes"]=free});
  }
  root["volumes"]=Reading("Win32_LogicalDisk.fixed",items,true);root["volumes"]!["enumeration_complete"]=complete;
 }catch{}
 // If binding throws, the unknown entry from the skeleton remains.
 try{root["windows_binding"]=binding();}catch{}
 return root;
    }
    internal static string? Mac(string value)
    {
 // Colons and hyphens are removed before the 12-hex-digit check; "aa-bb-cc-dd-ee-ff" becomes
 // "AA:BB:CC:DD:EE:FF", and all-zero or malformed values return null.
 string hex=Regex.Replace(value??"","[:-]","").Trim().ToUpperInvariant();
 if(!Regex.IsMatch(hex,"^[0-9A-F]{12}$")||hex=="000000000000")return null;
 return string.Join(":",Enumerable.Range(0,6).Select(i=>hex.Substring(i*2,2)));
    }
    internal static JsonObject ParseBinding(string output,string mdm="unknown")
    {
 // Matches a whole "Field : YES" or "NO" line case-insensitively; an absent field yields null, so
 // JSON shows null rather than false.
 bool? Flag(string field){var m=Regex.Match(output,"^\\s*"+field+"\\s*:\\s*(YES|NO)\\s*$",RegexOptions.IgnoreCase|RegexOptions.Multiline);return m.Success?string.Equals(m.Groups[1].Value,"YES",StringComparison.OrdinalIgnoreCase):null;}
 var entra=Flag("AzureAdJoined");JsonObject? tenant=null;
 // Tenant is read only when Entra-joined, and only if the 36-character value parses as a GUID; it
 // is stored in Guid's hyphenated text form.
 if(entra==true){var m=Regex.Match(output,"^\\s*TenantId\\s*:\\s*([0-9a-f-]{36})\\s*$",RegexOptions.IgnoreCase|RegexOptions.Multiline);if(m.Success&&Guid.TryParse(m.Groups[1].Value,out var id))tenant=new(){["tenant_id"]=id.ToString()};}
 return new(){["entra_joined"]=entra,["domain_joined"]=Flag("DomainJoined"),["workplace_joined_current_user"]=Flag("WorkplaceJoined"),["device_tenant"]=tenant,["registered_tenants_current_user"]=new JsonArray(),
  ["mdm_registration"]=mdm,["mdm_source"]=mdm=="unknown"?"unknown":"windows_management_registration_api",["user_context"]="current_user"};
    }
    static JsonObject Binding()
    {
 string mdm="unknown";
 // A nonzero return or any exception, such as the DLL not loading, leaves mdm as unknown.
 try{int r=IsDeviceRegisteredWithManagement(out bool registered,0,IntPtr.Zero);if(r==0)mdm=registered?"registered":"not_registered";}catch{}
 string output="";
 var process=new Process{StartInfo=new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","dsregcmd.exe"),"/status"){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true}};
 try
 {
  // Both streams are drained asynchronously so a full pipe cannot stall the child before it exits.
  if(process.Start()){var outputTask=process.StandardOutput.ReadToEndAsync();process.StandardError.ReadToEndAsync();
   // After 5 seconds the process tree is killed; a timeout or a nonzero exit code leaves output
   // empty.
   if(process.WaitForExit(5000)){if(process.ExitCode==0)output=outputTask.GetAwaiter().GetResult();}else{process.Kill(true);}}
  // Output longer than 65536 characters is discarded and parsed as empty.
  if(output.Length>65536)output="";
  var value=ParseBinding(output,mdm);
  // The entry is unavailable only when neither dsregcmd nor the registration API produced any
  // value.
  if(value["entra_joined"]==null&&value["domain_joined"]==null&&value["workplace_joined_current_user"]==null&&mdm=="unknown")return Missing("dsregcmd_and_mdm_api");
  return Reading("dsregcmd_and_mdm_api",value);
 }
 finally{process.Dispose();}
    }
}
