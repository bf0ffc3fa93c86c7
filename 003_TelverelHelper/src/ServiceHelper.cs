using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Telverel.Helper {
  /// <summary>
  /// Prepares this machine so that https://hostName:port/serviceName, and the paths below it, can be
  /// served: a trusted certificate for hostName bound to the port, and the service's root URL recorded
  /// under HKEY_LOCAL_MACHINE\REGISTRY_PATH. Each step is logged into the log file given.
  /// </summary>
  public static class ServiceHelper {
    public static string REGISTRY_PATH { get; set; }

    public static bool EnableLogging {
      get { return Logger.EnableLogging; }
      set { Logger.EnableLogging = value; }
    }

    // Mono has no HTTP.sys: its HttpListener reads the port's certificate and key from its own files.
    private static readonly bool isMono = Type.GetType("Mono.Runtime") != null;

    public static StatusCode DoInitialWork(string hostName, string port, string serviceName, string logFile, int renewDaysBeforeExpiry) {
      Logger.LoggingFile = logFile;
      Logger.LogMethodEntry($"hostName: {hostName}, port: {port}, serviceName: {serviceName}");
      var status = StatusCode.CertificateFailed;
      try {
        var certificate = FindCertificate(hostName, port, renewDaysBeforeExpiry);
        RSACryptoServiceProvider privateKey = null;
        if(certificate == null) {
          certificate = CreateCertificate(hostName, out privateKey);
          AddToStore(StoreName.Root, new X509Certificate2(certificate.RawData));
          if(!isMono) {
            AddToStore(StoreName.My, certificate);
          }
        }

        status = StatusCode.BindingFailed;
        Bind(certificate, privateKey, hostName, port, serviceName);

        status = StatusCode.RegistryFailed;
        using(var key = Registry.LocalMachine.CreateSubKey(REGISTRY_PATH)) {
          key.SetValue(serviceName, RootUrl(hostName, port));
        }
        Logger.Log($"Recorded {serviceName} at {RootUrl(hostName, port)} under {REGISTRY_PATH}");
        status = StatusCode.Success;
      } catch(Exception ex) {
        Logger.Log(ex.ToString());
      }
      Logger.LogMethodExit("Status: " + status);
      return status;
    }

    public static StatusCode UndoInitialWork(string hostName, string port, string serviceName, string logFile, int renewDaysBeforeExpiry) {
      Logger.LoggingFile = logFile;
      Logger.LogMethodEntry($"hostName: {hostName}, port: {port}, serviceName: {serviceName}");
      var status = StatusCode.BindingFailed;
      try {
        Unbind(hostName, port, serviceName);

        status = StatusCode.RegistryFailed;
        using(var key = Registry.LocalMachine.OpenSubKey(REGISTRY_PATH, true)) {
          key?.DeleteValue(serviceName, false);
        }
        Logger.Log($"Removed {serviceName} from {REGISTRY_PATH}");
        status = StatusCode.Success;
      } catch(Exception ex) {
        Logger.Log(ex.ToString());
      }
      Logger.LogMethodExit("Status: " + status);
      return status;
    }

    private static string RootUrl(string hostName, string port) {
      return $"https://{hostName}:{port}/";
    }

    private static string ServiceUrl(string hostName, string port, string serviceName) {
      return $"{RootUrl(hostName, port)}{serviceName}/";
    }

    private static string MonoBindingFile(string port, string extension) {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", port + extension);
    }

    /// <summary>
    /// This machine's certificate for hostName that stays valid for more than renewDaysBeforeExpiry
    /// days, or null. Under Mono only the certificate bound to the port carries its key.
    /// </summary>
    private static X509Certificate2 FindCertificate(string hostName, string port, int renewDaysBeforeExpiry) {
      X509Certificate2[] certificates;
      if(isMono) {
        string file = MonoBindingFile(port, ".cer");
        certificates = File.Exists(file) ? new[] { new X509Certificate2(file) } : new X509Certificate2[0];
      } else {
        var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        certificates = store.Certificates.Cast<X509Certificate2>().Where(c => c.HasPrivateKey).ToArray();
        store.Close();
      }

      var certificate = certificates.FirstOrDefault(c => c.Subject == "CN=" + hostName && c.NotAfter > DateTime.Now.AddDays(renewDaysBeforeExpiry));
      Logger.Log(certificate == null ? "No valid certificate found for " + hostName : "Reusing certificate " + certificate.Thumbprint);
      return certificate;
    }

    private static X509Certificate2 CreateCertificate(string hostName, out RSACryptoServiceProvider key) {
      var random = new SecureRandom();
      var keyGenerator = new RsaKeyPairGenerator();
      keyGenerator.Init(new KeyGenerationParameters(random, 2048));
      AsymmetricCipherKeyPair keys;
      RSAParameters parameters;
      // Mono hands the key to its TLS with the zero bytes that lead a number shorter than its field,
      // and its TLS refuses such a key: under Mono a key is drawn again until no number is short.
      do {
        keys = keyGenerator.GenerateKeyPair();
        parameters = DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keys.Private);
      } while(isMono && new[] { parameters.D, parameters.DP, parameters.DQ, parameters.InverseQ }.Any(number => number[0] == 0));

      var name = new X509Name("CN=" + hostName);
      var generator = new X509V3CertificateGenerator();
      generator.SetSerialNumber(BigInteger.ProbablePrime(64, random));
      generator.SetIssuerDN(name);
      generator.SetSubjectDN(name);
      generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
      generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
      generator.SetPublicKey(keys.Public);
      generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, hostName)));
      generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.IdKPServerAuth));
      var certificate = new X509Certificate2(generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random)).GetEncoded());

      // On Windows the key is kept with the certificate in the machine's key store, where HTTP.sys
      // finds it; Mono's certificates take no private key, which goes into the binding's own file.
      key = isMono ? new RSACryptoServiceProvider() : new RSACryptoServiceProvider(new CspParameters {
        KeyContainerName = Guid.NewGuid().ToString(),
        Flags = CspProviderFlags.UseMachineKeyStore
      });
      key.ImportParameters(parameters);
      if(!isMono) {
        certificate.PrivateKey = key;
      }

      Logger.Log($"Created certificate {certificate.Thumbprint} for {hostName}, valid until {certificate.NotAfter}");
      return certificate;
    }

    private static void AddToStore(StoreName storeName, X509Certificate2 certificate) {
      var store = new X509Store(storeName, StoreLocation.LocalMachine);
      store.Open(OpenFlags.ReadWrite);
      store.Add(certificate);
      store.Close();
      Logger.Log($"Added certificate {certificate.Thumbprint} to LocalMachine {storeName}");
    }

    private static void Bind(X509Certificate2 certificate, RSACryptoServiceProvider key, string hostName, string port, string serviceName) {
      if(isMono) {
        // A reused certificate was read from these files, which stay as they are.
        if(key != null) {
          byte[] blob = key.ExportCspBlob(true);
          var pvk = new MemoryStream();
          var writer = new BinaryWriter(pvk);
          // PVK header: magic, reserved, key type (exchange), not encrypted, no salt, blob length.
          foreach(uint value in new uint[] { 0xB0B5F11E, 0, 1, 0, 0, (uint)blob.Length }) {
            writer.Write(value);
          }
          writer.Write(blob);
          Directory.CreateDirectory(Path.GetDirectoryName(MonoBindingFile(port, ".cer")));
          File.WriteAllBytes(MonoBindingFile(port, ".cer"), certificate.RawData);
          File.WriteAllBytes(MonoBindingFile(port, ".pvk"), pvk.ToArray());
        }
      } else {
        Unbind(hostName, port, serviceName);
        Netsh($"http add sslcert ipport=0.0.0.0:{port} certhash={certificate.Thumbprint} appid={typeof(ServiceHelper).GUID:B}", true);
        // Everyone may listen below the service's URL, so the workstation can run as the logged-on user.
        Netsh($"http add urlacl url={ServiceUrl(hostName, port, serviceName)} sddl=D:(A;;GX;;;WD)", true);
      }
      Logger.Log($"Bound certificate {certificate.Thumbprint} to port {port}");
    }

    private static void Unbind(string hostName, string port, string serviceName) {
      if(isMono) {
        File.Delete(MonoBindingFile(port, ".cer"));
        File.Delete(MonoBindingFile(port, ".pvk"));
      } else {
        Netsh($"http delete urlacl url={ServiceUrl(hostName, port, serviceName)}", false);
        Netsh($"http delete sslcert ipport=0.0.0.0:{port}", false);
      }
      Logger.Log("Removed the binding of port " + port);
    }

    private static void Netsh(string arguments, bool mustSucceed) {
      var startInfo = new ProcessStartInfo("netsh", arguments) {
        UseShellExecute = false,
        RedirectStandardOutput = true,
        CreateNoWindow = true
      };
      using(var process = Process.Start(startInfo)) {
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Logger.Log($"netsh {arguments}: {output.Trim()}");
        if(mustSucceed && process.ExitCode != 0) {
          throw new InvalidOperationException($"netsh {arguments} failed with exit code {process.ExitCode}");
        }
      }
    }
  }
}
