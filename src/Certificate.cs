/*
 * Builds, reads and converts PEM certificate files with BouncyCastle. Create makes a self-signed
 * RSA certificate, writes it and its private key into one PEM file, then stores that path in File
 * and calls DescriptionUpdate, which rereads the file to build a display string.
 * IsWildcardForDomain rereads the same File path to match a wildcard name. The static helpers work
 * on paths they are given: Validate loads a .pem path, RewritePEM turns a .pfx or .pem into
 * certificates followed by an unencrypted key, and InitiateSSLTrust installs a process-wide TLS
 * validation callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.X509;

namespace DorriTor
{
	public class Certificate
	{
		/// <summary>
		/// Both properties start as empty strings, not null, so DescriptionUpdate on a fresh
		/// instance fails to open the empty path and its catch sets "Not Set" and logs the
		/// exception.
		/// </summary>
		public Certificate()
		{
			Description = "";
			File = "";
		}

		/// <summary>
		/// The first subject becomes the CN and the rest become DNS alternative names. An empty
		/// list throws at the first index inside the try, so the method logs and returns false. It
		/// returns true only after the file is written.
		/// </summary>
		public bool Create(DebugLog a_log, List<string> a_subjects, string a_file)
		{
			using ( TextWriter textWriter = new StringWriter() )
			{
				try
				{
					PemWriter pemWriter = new PemWriter(textWriter);

					RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
					keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
					AsymmetricCipherKeyPair keyPair = keyGenerator.GenerateKeyPair();

					string name = a_subjects[0];
					a_log.Add(DebugLog.Normal, "Certificate creation start: " + name);

					X509V3CertificateGenerator certGen = new X509V3CertificateGenerator();
					// The serial is whole seconds since the Unix epoch, with Convert.ToInt64
					// rounding the double; for example, 100.6 elapsed seconds gives serial 101.
					// Two certificates made within the same second share a serial.
					TimeSpan elapsed = (DateTime.UtcNow - new DateTime(1970, 1, 1));
					long serial = Convert.ToInt64(elapsed.TotalSeconds);
					certGen.SetSerialNumber(BigInteger.ValueOf(serial));
					// Issuer and subject are the same CN, which makes the certificate self-signed
					// and makes DescriptionUpdate append " (Self-Signed)".
					certGen.SetIssuerDN(new X509Name("CN="+name));
					// Back-dating the start by a day keeps the certificate valid for a peer whose
					// clock runs up to a day behind.
					certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
					certGen.SetNotAfter(DateTime.UtcNow.AddYears(10));
					certGen.SetSubjectDN(new X509Name("CN=" + name));
					certGen.SetPublicKey(keyPair.Public);

					certGen.SetSignatureAlgorithm("SHA256WithRSAEncryption");

					// For subjects {"a.com","b.com","c.com"}, count is 2 and the non-critical SAN
					// extension holds b.com and c.com at slots 0 and 1. With one subject, no
					// extension is added.
					int count = a_subjects.Count() - 1;
					if (count > 0)
					{
						Asn1Encodable[] listReq = new Asn1Encodable[count];
						for (int xx = 1; xx < a_subjects.Count(); xx++)
							listReq[xx - 1] = new GeneralName(GeneralName.DnsName, a_subjects[xx]);
						certGen.AddExtension(X509Extensions.SubjectAlternativeName, false, new DerSequence(listReq));
					}

					Org.BouncyCastle.X509.X509Certificate certificate = certGen.Generate(keyPair.Private);

					pemWriter.WriteObject(certificate);
					pemWriter.WriteObject(keyPair.Private);
					// Closing flushes the PEM output. The StringWriter's ToString still returns
					// its text after close.
					pemWriter.Writer.Close();

					try
					{
						// The file is written before File is assigned, so a failed write leaves
						// File and Description unchanged.
						System.IO.File.WriteAllText(a_file, textWriter.ToString());
						File = a_file;
						DescriptionUpdate( a_log );

						return true;
					}
					catch ( Exception e)
					{
						a_log.Add(DebugLog.Error, "Certificate creation error: " + e);
						return false;
					}
				}
				catch (Exception e)
				{
					a_log.Add(DebugLog.Error, "Certificate creation error: " + e);
					return false;
				}
			}
		}

		/// <summary>
		/// Returns the text after "token=". A quoted value runs up to the next quote. Otherwise the
		/// value runs to the first comma or to the end. It returns null when the token is absent.
		/// For example, "CN=host,O=x" with token "CN" gives "host".
		/// </summary>
		private string CertificateToken( string a_string, string a_token )
		{
			int pos = a_string.IndexOf(a_token + "=");
			if (pos != -1)
			{
				string line = a_string.Substring(pos + a_token.Length + 1);
				if (line.StartsWith("\""))
				{
					line = line.Substring(1);
					int pos2 = line.IndexOf("\"");
					if (pos2 != -1)
						return line.Substring(0, pos2);
				}

				int pos3 = line.IndexOf(",");
				if (pos3 != -1)
					return line.Substring(0, pos3);
				else
					return line;
			}

			return null;
		}

		/// <summary>
		/// Rejects any path that lacks ".pem" anywhere in it, ignoring case. Otherwise the file is
		/// loaded with X509Certificate2, and any load failure is logged and returns false.
		/// </summary>
		public static bool Validate(string a_certificate, DebugLog a_debugLog)
		{
			if (a_certificate.ToLower().IndexOf(".pem") == -1)
			{
				a_debugLog.Add(DebugLog.Error, "Exception validating certificate because it is not a pem file.");
				return false;
			}

			try
			{
				System.Security.Cryptography.X509Certificates.X509Certificate2 cert = a_certificate != null ? new System.Security.Cryptography.X509Certificates.X509Certificate2(a_certificate) : null;
				if ( cert != null )
					return true;
			}
			catch ( Exception e )
			{
				a_debugLog.Add(DebugLog.Error, "Exception validating certificate: " + e);
			}

			return false;
		}

		/// <summary>
		/// Resets Description to "Not Set" and then uses the first certificate in the file. When
		/// either CN lookup returns null, the value stays "Not Set". A readable file with no
		/// certificates becomes "Invalid Certificate".
		/// </summary>
		public void DescriptionUpdate( DebugLog a_debugLog )
		{
			try
			{
				if ( File == null)
				{
					Description = "Not Set";
					return;
				}

				Description = "Not Set";
				using (StreamReader reader = File == null ? null : System.IO.File.OpenText(File))
				{
					PemReader pemReader = new PemReader(reader);

					object obj = null;
					List<X509Certificate> certs = new List<X509Certificate>();
					while ((obj = pemReader.ReadObject()) != null)
					{
						if (obj is X509Certificate)
							certs.Add(obj as X509Certificate);
					}

					// Keys are lowercased so names that differ only by case are listed once. For
					// example, CN "a.com" with SANs "A.com" and "b.com" gives "a.com, b.com".
					Dictionary<string, bool> domainProcessed = new Dictionary<string, bool>();

					if (certs.Count() > 0)
					{
						X509Certificate cert = certs.First();
						bool selfSigned = false;

						string subjectCN = Group.FirstCN(cert.SubjectDN.ToString());
						string issuerCN = Group.FirstCN(cert.IssuerDN.ToString());
						if (subjectCN != null && issuerCN != null)
						{
							if (subjectCN.Equals(issuerCN))
								selfSigned = true;

							// Each entry is a list whose first item is the name type and second is
							// the value. Only DNS names are added.
							ArrayList alternative = cert.GetSubjectAlternativeNames() as ArrayList;
							if (alternative != null)
							{
								Description = subjectCN;
								domainProcessed[subjectCN.ToLower()] = true;
								foreach (ArrayList line in alternative)
								{
									if (line.Count >= 2)
									{
										int type = (int)line[0];
										string value = line[1] as string;
										if (type == GeneralName.DnsName)
										{
											if ( !domainProcessed.ContainsKey( value.ToLower() ) )
											{
												if (Description.Length > 0)
													Description += ", ";
												Description += value;
											}
											domainProcessed[value.ToLower()] = true;
										}
									}
								}
							}
							else
								Description = subjectCN;

							if (selfSigned)
								Description += " (Self-Signed)";
						}
					}

					if (certs.Count() == 0 && File != null && File.Length > 0 && System.IO.File.Exists(File))
						Description = "Invalid Certificate";
				}
			}
			catch ( Exception e )
			{
				// A file that exists but fails to parse reads as "Invalid Certificate". A missing
				// path or empty name reads as "Not Set".
				if (File != null && File.Length > 0 && System.IO.File.Exists(File))
					Description = "Invalid Certificate";
				else
					Description = "Not Set";

				a_debugLog.Add(DebugLog.Error, "Exception reading certificate: " + e);
			}
		}

		/// <summary>
		/// Compares "*." plus the domain, ignoring case, against the first certificate's subject DN
		/// with its first three characters dropped, then against each DNS SAN. For example,
		/// "CN=*.example.com" gives "*.example.com". Any exception, such as a missing file, returns
		/// false. When the certificate has no SANs, Description is overwritten with the trimmed
		/// subject.
		/// </summary>
		public bool IsWildcardForDomain( string a_domain )
		{
			try
			{
				using (StreamReader reader = System.IO.File.OpenText(File))
				{
					PemReader pemReader = new PemReader(reader);

					object obj = null;
					List<X509Certificate> certs = new List<X509Certificate>();
					while ((obj = pemReader.ReadObject()) != null)
					{
						if (obj is X509Certificate)
							certs.Add(obj as X509Certificate);
					}

					if (certs.Count() > 0)
					{
						X509Certificate cert = certs.First();

						string value = cert.SubjectDN.ToString().Substring(3);
						if (value.ToLower().Equals("*." + a_domain.ToLower()))
							return true;

						ArrayList alternative = cert.GetSubjectAlternativeNames() as ArrayList;
						if (alternative != null)
						{
							foreach (ArrayList line in alternative)
							{
								if (line.Count >= 2)
								{
									int type = (int)line[0];
									string value2 = line[1] as string;
									if (type == GeneralName.DnsName)
									{
										if (value2.ToLower().Equals("*." + a_domain.ToLower()))
											return true;
									}
								}
							}
						}
						else
							Description = cert.SubjectDN.ToString().Substring(3);
					}

					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static void InitiateSSLTrust()
		{
			try
			{
				// Ignore certificate problems as long as we're connecting to local host
				ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback((a_sender, certificate, chain, sslPolicyErrors) =>
				{
					// If there are no errors then we're done
					if ( sslPolicyErrors.Equals( SslPolicyErrors.None ) )
						return true;

					// If there was an error then check to see if this is localhost
					// If it is then it doesn't matter if the certificate wasn't valid
					HttpWebRequest request = a_sender as HttpWebRequest;
					if (request != null && request.Host == "127.0.0.1")
						return true;
					return false;
				});
			}
			catch ( Exception )
			{
			}
		}

		/// <summary>
		/// A path containing ".pfx" is opened as PKCS#12, and each alias's certificate and key are
		/// written to a_file. A failure in that branch returns false without trying the PEM route.
		/// Any other path is re-read as PEM.
		/// </summary>
		public static bool RewritePEM( string a_certificate, string a_file )
		{
			try
			{
				// Convert from pfx to pem
				if (a_certificate.ToLower().IndexOf(".pfx") != -1)
				{
					using (TextWriter writeFile = new StreamWriter(a_file))
					{
						PemWriter pemWriter = new PemWriter(writeFile);
						// The store is opened with an empty password.
						Pkcs12Store store = new Pkcs12Store(System.IO.File.Open(a_certificate, FileMode.Open), "".ToCharArray());

						foreach (string alias in store.Aliases)
						{
							pemWriter.WriteObject(store.GetCertificate(alias).Certificate);
							pemWriter.WriteObject(store.GetKey(alias).Key);
						}
						return true;
					}
				}
			}
			catch
			{
				return false;
			}

			// Rewrite a pem so that all of the crap is removed.
			// It's mainly a fix for certificates that have private keys
			// which aren't encrypted and so they display a password dialog
			// under windows as soon as IIS tries to use them.
			try
			{
				using (StreamReader reader = System.IO.File.OpenText(a_certificate))
				{
					using (TextWriter writer = new StreamWriter(a_file))
					{
						PemReader pemReader = new PemReader(reader);
						PemWriter pemWriter = new PemWriter(writer);

						object obj = null;
						List<X509Certificate> certs = new List<X509Certificate>();
						AsymmetricCipherKeyPair key = null;
						while ((obj = pemReader.ReadObject()) != null)
						{
							// A later key pair replaces an earlier one, so only the last is
							// written. Objects of other types are skipped.
							if (obj is AsymmetricCipherKeyPair)
								key = obj as AsymmetricCipherKeyPair;
							else if (obj is X509Certificate)
								certs.Add(obj as X509Certificate);
						}

						// Certificates are written first, then the private key without encryption.
						// A file lacking either a key pair or a certificate returns false.
						if (key != null && certs.Count() > 0)
						{
							foreach (X509Certificate cert in certs)
								pemWriter.WriteObject(cert);

							pemWriter.WriteObject(key.Private);
							return true;
						}

						// Invalid file, or didn't save properly
					}
				}
			}
			catch
			{
			}

			return false;
		}

		public string File { get; set; }

		public string Description { get; set; }
	}
}
