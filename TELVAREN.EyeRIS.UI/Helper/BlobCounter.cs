/*
 * Counts how often each blob ID is seen in a list, so a blob is accepted only after it has
 * appeared enough times; IsValidBlob then consumes the entry.
 */
using System.Collections.Generic;
using TELVAREN.EyeRIS.Facade;

namespace TELVAREN.EyeRIS.UI.Helper
{
    class BlobCounter
    {
        public static int ValidBlobMinCount = 3;

        public Blob InnerBlob;
        public int ID;
        public int Counter;

        public BlobCounter(Blob b)
        {
            InnerBlob = b;
            ID = b.ID;
            Counter = 0;
        }

        /// <summary>
        /// Linear search by ID. A new ID starts at Counter 0, so Counter is one less than the
        /// number of sightings.
        /// </summary>
        public static void CountOrAdd(List<BlobCounter> blobList, Blob b)
        {
            foreach (BlobCounter entry in blobList)
            {
                if (entry.ID == b.ID)
                {
                    entry.Counter++;
                    return;
                }
            }
            blobList.Add(new BlobCounter(b));
        }

        /// <summary>
        /// Removes the matching entry whatever the result. It accepts the blob when Counter exceeds
        /// ValidBlobMinCount: with 3, five sightings (Counter 4) are needed. Unknown IDs return
        /// false.
        /// </summary>
        public static bool IsValidBlob(List<BlobCounter> MCPoints, Blob point)
        {
            int counter;
            foreach (BlobCounter bc in MCPoints)
            {
                if (bc.ID == point.ID)
                {
                    counter = bc.Counter;
                    MCPoints.Remove(bc);
                    if (counter > ValidBlobMinCount)
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }
    }
}
