/*
 * Verifies XML digital signatures and fetches a server's TLS certificate. VerifyXmlDocument needs
 * exactly one Signature and one RSAKeyValue element and checks against the embedded key;
 * VerifyXmlDocument2 treats the root as the signature and checks against its first X509
 * certificate. Both register an RSA-SHA256 description first.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using SYSAFEN.Licensing.Shared.Utils.HttpUtils;

namespace SYSAFEN.Licensing.ServiceLib.Services
{
	public class XmlVerificationService
	{
		public static void Main(string[] args)
		{
			try
			{
				CspParameters cspParams = new CspParameters();
				cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
				RSACryptoServiceProvider key = new RSACryptoServiceProvider(cspParams);

				XmlDocument doc = new XmlDocument();
				// Whitespace is kept because signature digests cover the document's text, and
				// dropping it could change them and fail verification.
				doc.PreserveWhitespace = true;
				doc.Load("test.xml");

				bool verified = VerifyXmlDocument(doc);
			}
			catch (Exception ex)
			{
				throw new Exception("There was an error while verifying the signed XML.", ex);
			}
		}

		public static bool VerifyXmlDocument(XmlDocument xmlDoc)
		{
			if (xmlDoc == null)
				throw new ArgumentException(nameof(xmlDoc));

			// Maps the rsa-sha256 SignatureMethod URI to an implementation so SignedXml can
			// resolve signatures that name it.
			CryptoConfig.AddAlgorithm(typeof(System.Deployment.Internal.CodeSigning.
				RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

			SignedXml signedXml = new SignedXml(xmlDoc);
			XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature", "*");

			if (nodeList.Count <= 0)
			{
				throw new CryptographicException("Verification failed: No Signature was found in the document.");
			}

			if (nodeList.Count >= 2)
			{
				throw new CryptographicException("Verification failed: More than one signature was found for the document.");
			}

			XmlNodeList nodeListCert = xmlDoc.GetElementsByTagName("RSAKeyValue", "*");

			// Counts RSAKeyValue elements anywhere in the document: zero gives the "No
			// certificate" message, two or more the "More than one" message.
			if (nodeListCert.Count != 1)
			{
				var errorMessage = nodeListCert.Count > 0 ? "More than one certificate was found for the document." :
					"No certificate was found for the document.";

				throw new CryptographicException("Verification failed: " + errorMessage);
			}

			// Load the first <signature> node.  
			signedXml.LoadXml((XmlElement)nodeList[0]);

			// With no argument, CheckSignature uses the key found in the signature's KeyInfo.
			return signedXml.CheckSignature();
		}

		public static bool VerifyXmlDocument2(XmlDocument xmlDoc)
		{
			if (xmlDoc == null)
				throw new ArgumentException(nameof(xmlDoc));

			CryptoConfig.AddAlgorithm(typeof(System.Deployment.Internal.CodeSigning.
				RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

			SignedXml signedXml = new SignedXml();
			signedXml.LoadXml(xmlDoc.DocumentElement);

			KeyInfoX509Data info = signedXml.KeyInfo.OfType<KeyInfoX509Data>().First();

			AsymmetricAlgorithm key;
			signedXml.CheckSignatureReturningKey(out key);

			X509Certificate2 cert = (X509Certificate2)info.Certificates[0];
			signedXml.KeyInfo.AddClause(new KeyInfoX509Data(cert, X509IncludeOption.WholeChain));

			// Passing true checks only the signature against the certificate's public key, without
			// validating the certificate itself.
			return signedXml.CheckSignature(cert, true);
		}

		public static X509Certificate2 GetWebsiteCertificate(Uri uri)
		{
			Tls.ForceTls12();

			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
			HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
			resp.Close();
			// ServicePoint.Certificate is filled in by the TLS handshake, so it is read only after
			// GetResponse has connected.
			X509Certificate cert = req.ServicePoint.Certificate;
			X509Certificate2 cert2 = new X509Certificate2(cert);

			return cert2;
		}
	}
}
