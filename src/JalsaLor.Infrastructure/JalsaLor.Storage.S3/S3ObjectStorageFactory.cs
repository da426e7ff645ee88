/*
 * Turns a saved storage connection and its keys into an S3 client, then wraps that client as the
 * program's object storage for the connection's bucket and prefix. With a blank endpoint the
 * client targets an AWS region. With an endpoint set, it sends requests to that URL and uses the
 * connection's region, when one is given, only for signing.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Storage.S3;

/// <summary>Creates <see cref="S3ObjectStorage"/> over AWS (empty endpoint) or any S3-compatible service.</summary>
public sealed class S3ObjectStorageFactory : IS3ObjectStorageFactory
{
    public IObjectStorage Create(StorageConnection connection, StorageCredentials credentials)
    {
        var config = new AmazonS3Config
        {
            ForcePathStyle = connection.ForcePathStyle,
            // Third-party S3 services reject the optional checksums that the SDK would add by default.
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED
        };
        if (string.IsNullOrWhiteSpace(connection.Endpoint))
        {
            config.RegionEndpoint = RegionEndpoint.GetBySystemName(connection.Region);
        }
        else
        {
            config.ServiceURL = connection.Endpoint;
            // With a custom ServiceURL, RegionEndpoint is not set, so this line is the only way
            // the region reaches the request signature. A blank region leaves the signing region
            // to the SDK.
            if (!string.IsNullOrWhiteSpace(connection.Region)) config.AuthenticationRegion = connection.Region;
        }

        // A session token marks temporary keys, which must travel with the token on every request.
        // Without a token, the plain access and secret key pair is used.
        AWSCredentials keys = string.IsNullOrEmpty(credentials.SessionToken)
            ? new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey)
            : new SessionAWSCredentials(credentials.AccessKey, credentials.SecretKey, credentials.SessionToken);
        return new S3ObjectStorage(new AmazonS3Client(keys, config), connection.Bucket, connection.Prefix);
    }
}
