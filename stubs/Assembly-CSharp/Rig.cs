// Stand-in for the game's own assembly (Assembly-CSharp), not the game: the parts of a fighter's
// rig the dance emotes drive, the body's wobble point and the arm and leg IK targets; the body
// itself is built by whoever runs the stand-in, as fighters are.
using UnityEngine;

// The point the body's wobble follows; a dance moves its transform.
public class PlayerWobblePosition : MonoBehaviour { }

// An arm reaches for its target.
public class IKArmMove : MonoBehaviour
{
    public Transform target;
}

// A leg steps its foot onto its target.
public class IkLeg : MonoBehaviour
{
    public Transform footTarget;
}
