using System.Threading.Tasks;

namespace App.Region{public interface ISnapshotSource{Task<byte[]>CaptureSnapshotAsync();}}
