/*
 * Mirrors a company's data from an FTP support center into the local workplace. The login name,
 * password and URI come from the workgroup XML. ConnectToSupportCenter logs in and then calls
 * Refresh, which downloads the company XML, passes it to the workgroup's UploadFile, reloads it
 * and mirrors the "sft" directory. The listing and download methods return false or an empty list
 * when no connection is open, and they log failures instead of throwing. Products is parsed from
 * the company XML and cached until the next Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BytesRoad.Net.Ftp;
using System.IO;

namespace Domino.Run{
	public class CompanyInfo{
		
		private Workplace workplace;
		private WorkgroupInfo workgroup;
		
		private FtpClient ftp= new FtpClient();
		
		private Log log;
		
		public WorkplaceXmlDoc Xml= new WorkplaceXmlDoc("company");
		
		/// <summary>
		/// Passed as the timeout argument to every FTP call made by this class.
		/// </summary>
		public int Timeout=1000;
		
		internal CompanyInfo(Workplace workplace, WorkgroupInfo workgroup){
			this.workplace= workplace;
			this.workgroup= workgroup;
			this.log= workplace.WorkplaceLog;
			ftp.PassiveMode=true;
			// Loaded at construction so that Products can be read before any connection exists.
			Xml.Load();
		}
		
		public void Refresh(){
			// Clears the cache so that Products parses the document again after it is reloaded.
			products= null;
			// The file is passed on and reloaded only when the download succeeded, so a failed
			// download keeps the previous document.
			if(DownloadFile(Xml.FileName)){
				workgroup.UploadFile(Xml.FileName);
				Xml.Load();
			}
			DownloadDirectory("sft",false);
		}
		
		// properties
		public string Name{
			get{
				return workgroup.Xml.GetProp("company","name");
			}
			set{
				workgroup.Xml.SetProp("company","name",value);
				// Name doubles as the FTP login, so a change triggers a new download.
				Refresh();
			}
		}
		public string ChangeSupportCenter(string value){
			string str= workgroup.Xml.GetProp("company","uri");
			if(str==value) return value;
			Uri uri;
			if(!Uri.TryCreate(value, UriKind.Absolute, out uri))  return str;
			if(uri.Scheme!=Uri.UriSchemeFile && uri.Scheme!=Uri.UriSchemeFtp) return str;
			str= uri.ToString();
			workgroup.Xml.SetProp("company","uri",str);
			Refresh();
			
			return str;
		}
		public string SupportCenter{
			get{
				return workgroup.Xml.GetProp("company","uri");
			}
			set{
				ChangeSupportCenter(value);
			}
		}
		public bool IsConnectedToSupportCenter{
			get{
				return ftp.IsConnected;
			}
		}
		/// <summary>
		/// Only the host and port of the stored URI are used for the connection, and the path is
		/// ignored. On success, Refresh pulls the current files, and any exception is logged and
		/// turned into false.
		/// </summary>
		public bool ConnectToSupportCenter(){
			string login= Name;
			string passwd= workgroup.Xml.GetProp("company","password");
			string uri_str= SupportCenter;
			try{
				Uri uri= new Uri(uri_str);
				ftp.Connect(Timeout,uri.Host,uri.Port);
				ftp.Login(Timeout,login,passwd);
				Refresh();
				log.WriteLine("Connection to {0} as {1} ... done",uri_str,login);
				return true;
			}
			catch(Exception ex){
				log.WriteLine("Connection to {0} as {1} ... {2}",uri_str,login,ex.Message);
				return false;
			}
		}
		
		// last path elements methods
		public string GetPath(params string[] paths){
			string file_path= string.Empty;
			foreach(string path in paths)  file_path += "/" + path;
			return file_path;
		}
		// list of directories at the support center
		public string[] GetDirectoriesNames(params string[] paths){
			List<string> dir_names= new List<string>();
			string file_path= GetPath(paths);
			// A missing connection and a failed listing both return an empty array, so callers
			// cannot tell either case from an empty directory.
			if(!IsConnectedToSupportCenter) return dir_names.ToArray();
			try{
				FtpItem[] items= ftp.GetDirectoryList(Timeout, file_path);
				foreach(FtpItem item in items){
					switch(item.ItemType){
						case FtpItemType.Directory:  dir_names.Add(item.Name);  break;
					}
				}
				return dir_names.ToArray();
			}
			catch(Exception ex){
				log.WriteLine("GetDirectories {0} ... {1}",file_path,ex.Message);
				return dir_names.ToArray();
			}
		}
		public bool DownloadFile(string file_name){
			if(!IsConnectedToSupportCenter) return false;
			string file_path= workplace.GetPath(file_name);
			// Backslashes from Path.Combine in DownloadDirectory become FTP separators, for
			// example "sft\a.txt" becomes "sft/a.txt".
			string remote_name= file_name.Replace("\\","/");
			try{
				ftp.GetFile(Timeout, file_path, remote_name);
				log.WriteLine("ftp:{0} => {1} ... done", file_name, file_path);
				return true;
			}
			catch(Exception ex){
				log.WriteLine("ftp:{0} => {1} ... {2}", file_name, file_path, ex.Message);
				return false;
			}
		}
		/// <summary>
		/// Files are fetched before subdirectories are visited. A failed file is logged by
		/// DownloadFile but does not stop the loop or change the result.
		/// </summary>
		public bool DownloadDirectory(string dir, bool recursive){
			if(!IsConnectedToSupportCenter) return false;
			string dir_path= workplace.GetPath(dir);
			try{
				FtpItem[] items= ftp.GetDirectoryList(Timeout, dir.Replace("\\","/"));
				// The local directory is created only after the remote listing succeeds.
				Directory.CreateDirectory(dir_path);
				List<FtpItem> dirs= new List<FtpItem>();
				foreach(FtpItem item in items){
					// Skips ".", "..", empty names and names with invalid file-name characters, so
					// every local path stays under dir_path.
					if(!IsPlainName(item.Name)) continue;
					switch(item.ItemType){
					case FtpItemType.File:
						DownloadFile(Path.Combine(dir,item.Name));
						break;
					case FtpItemType.Directory:
						if(recursive)  dirs.Add(item);
						break;
					}
				}
				if(recursive){
					foreach(FtpItem item in dirs){
						DownloadDirectory(Path.Combine(dir,item.Name),recursive);
					}
				}
				log.WriteLine("download {0} ... done", dir);
				return true;
			}
			catch(Exception ex){
				log.WriteLine("download {0} ... {1}",dir, ex.Message);
				return false;
			}
		}
		private static bool IsPlainName(string name){
			if(string.IsNullOrEmpty(name) || name=="." || name=="..") return false;
			return name.IndexOfAny(Path.GetInvalidFileNameChars())<0;
		}
		
		// product available for the company at the SC
		private List<Product> products=null;
		public IEnumerable<Product> Products{
			get{
				try{
					if(products!=null)  return products;
					products= new List<Product>();
					foreach(System.Xml.XmlNode node in Xml.SelectNodes("products","product")){
						products.Add(new Product(node));
					}
					return products;
				}
				catch{
					return new List<Product>();
				}
			}
		}
		// complete file_path for the product at the SC
		public bool TryGetProductFile(Product product, out string file_path, out ProductVersion file_version){
			file_path= string.Empty;
			file_version= ProductVersion.Empty;
			string release_str= string.Empty;
			string file_name= string.Empty;
			ProductVersion release_version= ProductVersion.Empty;
			try{
				// serch for prepared release (directory 'revs')
				FtpItem[] release_dirs= ftp.GetDirectoryList(Timeout, GetPath("product", product.Name));
				foreach(FtpItem release_dir in release_dirs.Where(d => d.ItemType==FtpItemType.Directory)){
					ProductVersion prod_version= new ProductVersion(release_dir.Name);
					// product version not contained in supported range
					if(!product.Version.Contain(prod_version)) continue;
					// found highter release version
					if(prod_version > release_version){
						release_version= prod_version;
						release_str= release_dir.Name;
					}                    
				}
				// No directory in range was found, or the best one has Minor equal to
				// int.MinValue.
				if(ProductVersion.IsNullOrEmpty(release_version) || release_version.Minor==int.MinValue)
					return false;
				// search for highter file version supported
				FtpItem[] release_files= ftp.GetDirectoryList(Timeout, GetPath("product", product.Name, release_str));
				foreach(FtpItem release_file in release_files.Where(f => f.ItemType==FtpItemType.File)){
					ProductVersion file_ver= ProductVersion.ZipFileVersion(release_file.Name);
					if(!product.Version.Contain(file_ver)) continue;
					// release_version starts at the directory's version, so only files above it
					// are chosen, and the highest one wins.
					if(file_ver>release_version){
						release_version= file_ver;
						file_name= release_file.Name;
					}
				}
				// we have a valid candidate: set out parameters return true;
				if(release_version.Completed){
					file_path= GetPath("product",product.Name,release_str,file_name);
					file_version= release_version;
					return true;
				}
				return false;
			}
			catch{
				return false;
			}
		}
	}
}
