/*
 * Holds a starting location id and name plus a retired flag; it can apply only while an id is set
 * and it is not retired.
 */
namespace ElteLix.SecurePullPrint.Service 
{
    public class InitialLocation
    {
        public System.Guid? LocationId { get; set; }
        public string LocationName { get; set; }
        public bool Retired { get; set; }
        public bool CanApply => LocationId.HasValue && !Retired;

        public override string ToString()
        {
            return $"{LocationId}({LocationName}) Retired:{Retired}";
        }
    }
}
