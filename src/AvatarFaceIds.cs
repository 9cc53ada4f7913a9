/*
 * Holds four face-part ids and a Present flag; only Of sets Present, so a default value reads as
 * absent.
 */
namespace CompetitiveRounds
{
    internal struct AvatarFaceIds
    {
        internal bool Present;
        internal int Eye;
        internal int Mouth;
        internal int Detail;
        internal int Detail2;

        internal static AvatarFaceIds Of(int eye, int mouth, int detail, int detail2)
        {
            return new AvatarFaceIds { Present = true, Eye = eye, Mouth = mouth, Detail = detail, Detail2 = detail2 };
        }

        /// <summary>
        /// Checks only the four ids and ignores Present.
        /// </summary>
        internal bool AllZero
        {
            get { return Eye == 0 && Mouth == 0 && Detail == 0 && Detail2 == 0; }
        }
    }
}
