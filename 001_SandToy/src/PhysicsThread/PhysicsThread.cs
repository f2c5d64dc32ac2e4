/*
 * Declares an empty PhysicsThread class with no members or behavior.
 */
namespace PhysicsThread
{
	class PhysicsThread
	{
	}
}
