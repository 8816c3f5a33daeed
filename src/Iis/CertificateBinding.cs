/*
 * Manages HTTPS certificate bindings in two places: Bind sets the certificate on an IIS site's
 * https binding through Microsoft.Web.Administration, and RemoveBinding deletes an HTTP.sys SSL
 * binding for an IP and port through SslCertBinding.Net.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Web.Administration;
using System.Linq;
using SslCertBinding.Net;
using System.Net;

namespace Ixdalin.CertificateTool.BisConfigurator.Iis
{
    public class CertificateBinding
    {
        public void Bind(string siteName, byte[] certHash)
        {
            using ServerManager manager = new ServerManager();
            var site = manager.Sites.Where(s => s.Name == siteName).FirstOrDefault();
            // Only the first https binding of the site is updated.
            var httpsBinding = site.Bindings.Where(b => b.Protocol == AppConstants.Https).FirstOrDefault();

            if (httpsBinding == null)
            {
                // No https binding yet, so one is added for all addresses on port 443 with the
                // certificate from the My store.
                site.Bindings.Add(AppConstants.IisBindingString, certHash, StoreName.My.ToString());
            }
            else
            {
                httpsBinding.CertificateHash = certHash;
                httpsBinding.CertificateStoreName = StoreName.My.ToString();
                httpsBinding.BindingInformation = httpsBinding.BindingInformation;
            }

            // Nothing reaches IIS until the changes are committed.
            manager.CommitChanges();
        }

        public bool RemoveBinding(string ipString, int port)
        {
            bool isremoved = false;

            ICertificateBindingConfiguration certificateBindingConfiguration = new CertificateBindingConfiguration();

            // IPAddress.Parse throws on an invalid address string.
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse(ipString), port);

            SslCertBinding.Net.CertificateBinding[] certificateBindings = certificateBindingConfiguration.Query(endPoint);
            // Deletes only when a binding exists, so the result is true only when something was
            // removed.
            if (certificateBindings != null && certificateBindings.Count() > 0)
            {
                certificateBindingConfiguration.Delete(endPoint);
                isremoved = true;
            }
            return isremoved;
        }
    }
}
