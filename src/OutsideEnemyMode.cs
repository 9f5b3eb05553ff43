/*
 * Three choices: vanilla enemies outside, dinosaurs, or both.
 */
namespace JPOGGenesis;

public enum OutsideEnemyMode
{
    Vanilla = 0,

    Dinosaurs = 1,

    Both = 2,
}
