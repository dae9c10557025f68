/*
 * Reads an encrypted product key from the current user's registry, decrypts it using the device
 * ID, and maps two of its digits to a tier read through PrivateKeyValue. Call GetVersion first;
 * until then the tier is 0.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace IXVETRA {
	class ProductType {
		string ProductKey=null;
		string DeviceID=null;
		int product_version=0;
		bool indent=true;
		ExternalTrace et=new ExternalTrace();
		public ProductType() {}
		public void GetVersion(string devID, bool traces) {
			if (traces) et.Trace("ProductType","entering module");
			// Must be set before Decode runs, because Decode uses DeviceID as its passphrase.
			DeviceID=devID;
			RegistryKey hkcu=Registry.CurrentUser;
			RegistryKey rk=hkcu.OpenSubKey(@"Software\IXVETRA3.0",false);
			var enckey=rk.GetValue("ProductKey");
			string deckey=Decode((string)enckey);
			if (traces) et.Trace(indent, deckey, "is the product key obtained from the registry");
            ProductKey=deckey;
			// Characters at indexes 18 and 19 hold the tier code; for example, a suffix of "08"
			// parses to 8 and gives tier 1.
			string suffix=deckey.Substring(18,2);
			int ver=Convert.ToInt16(suffix);
			switch (ver) {
				case 7:
					if (traces) et.Trace(indent, ProductKey, "is used for TRIAL or UNREGISTERED VERSION");
					product_version=0;
					break;
					case 8:
					if (traces) et.Trace(indent, ProductKey, "is used for PERSONAL VERSION");
					product_version=1;
					break;
					case 9:
					if (traces) et.Trace(indent, ProductKey, "is used for ENTERPRISE VERSION");
					product_version=2;
					break;
				// Any other code falls back to tier 0, the same as code 7.
				default:
					if (traces) et.Trace(indent, ProductKey, "is BAD OR TAMPERED WITH");
					product_version=0;
					break;
			}
		}
		public int PrivateKeyValue {
			get {
				 return product_version;
			}
		}
		public string Decode(string ciphertext) {	
			// Null or empty input returns null without attempting decryption.
			if (string.IsNullOrEmpty(ciphertext))	return null;
			string plaintext2=ciphertext;
			string passPhrase = DeviceID;
			string saltValue = "JalveVo";
			string hashAlgorithm = "SHA1";
			int passwordIterations = 2;
			string initVector = "fafafafafafafafa";
			int keySize = 256;
			string plaintext=StringEncDec.Decrypt(ciphertext, passPhrase, saltValue, hashAlgorithm, passwordIterations, initVector, keySize); 
			return plaintext;
		}
		
	}
}
