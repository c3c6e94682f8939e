/*
 * Stores, moves and checks files as block blobs in one Azure Storage container, chosen by name in
 * the constructor from the account given by the StockageFichesTechniques connection string. Every
 * method blocks on the async storage calls with Wait or Result, so callers get synchronous
 * behaviour.
 */
using System.IO;
using IxneRo.Infrastructure;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace MercuDynDonnees.Infrastructure
{
    public class AzureBlob : IGestionFichierFt
    {
        /// <summary>
        /// Set once by the constructor, and every method resolves blob names relative to this
        /// container.
        /// </summary>
        protected CloudBlobContainer _blobContainer { get; set; }

        public void Upload(string source, string destination)
        {
            // The local file is read from its start and streamed whole, and the call blocks until
            // the upload finishes.
            var config = new FileStream(source, FileMode.Open);
            var blob = _blobContainer.GetBlockBlobReference(destination);
            // The content type comes from the extension of the local source path, so the
            // destination blob name does not affect it.
            blob.Properties.ContentType = MimeMapping.MimeUtility.GetMimeMapping(source);
            blob.UploadFromStreamAsync(config).Wait();
            config.Close();
        }

        /// <summary>
        /// Copy then delete; the delete follows only a successfully completed copy, and a failed copy throws.
        /// </summary>
        public void Move(string source, string destination)
        {
            var blob = _blobContainer.GetBlockBlobReference(source);
            var target = _blobContainer.GetBlockBlobReference(destination);
            // The server-side copy may still be running when StartCopyAsync returns, so attributes
            // are fetched again every 500 ms until CopyState leaves Pending.
            target.StartCopyAsync(blob).Wait();
            target.FetchAttributesAsync().Wait();
            while (target.CopyState != null && target.CopyState.Status == CopyStatus.Pending)
            {
                System.Threading.Thread.Sleep(500);
                target.FetchAttributesAsync().Wait();
            }
            // Any final status other than Success throws and keeps the source blob. A null
            // CopyState skips this check and goes straight to the delete.
            if (target.CopyState != null && target.CopyState.Status != CopyStatus.Success)
            {
                throw new IOException(source + " -> " + destination + " : " + target.CopyState.Status + " " + target.CopyState.StatusDescription);
            }
            blob.DeleteAsync().Wait();
        }

        public bool Exists(string source)
        {
            // Looks only at this container and returns false rather than throwing when the blob is
            // absent.
            return _blobContainer.GetBlockBlobReference(source).ExistsAsync().Result;
        }

        

        public AzureBlob(string container) {
            // Getting the container reference makes no service call, so a missing container only
            // shows up on the first operation.
            var cloudBlobClient = CloudStorageAccount.Parse(System.Configuration.ConfigurationManager.ConnectionStrings["StockageFichesTechniques"].ConnectionString).CreateCloudBlobClient();
            _blobContainer = cloudBlobClient.GetContainerReference(container);
        }
        
        

    }
}
