/*
 * Three routes a director request can take: answer, direct, mission.
 */
namespace MiviRen.Runtime;

public enum DirectorRoute
{
    Answer,
    Direct,
    Mission,
}
