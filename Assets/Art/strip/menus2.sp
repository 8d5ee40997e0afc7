REFERENCE MENUS2
{
REFERENCE LEAP_TO_AMAZING_HEIGHTS
TEXT_LANGUAGE1 "Leap to amazing heights."
}
{
REFERENCE PUSH_YOUR_FOES_AWAY_AND
TEXT_LANGUAGE1 "Push your foes away and knock loose objects aside."
}
{
REFERENCE PULL_YOUR_FOES_TO_YOU
TEXT_LANGUAGE1 "Pull your foes to you."
}
{
REFERENCE MOVE_AT_AN_ACCELERATED
TEXT_LANGUAGE1 "Move at an accelerated pace for a short while."
}
{
REFERENCE SEE_ENEMIES_AT_ALL_TIMES
TEXT_LANGUAGE1 "See enemies at all times, hidden or not."
}
{
REFERENCE PROTECT_AGAINST_FORCE
TEXT_LANGUAGE1 "Protect against Force powers used on you."
}
{
REFERENCE HEAL_YOUR_BODY_WITH_THE
TEXT_LANGUAGE1 "Heal your body with the Force."
}
{
REFERENCE CREATE_AN_AURA_THAT_PROTECTS
TEXT_LANGUAGE1 "Create an aura that protects you from harm."
}
{
REFERENCE RENDER_YOURSELF_INVISIBLE
TEXT_LANGUAGE1 "Render yourself invisible to the minds of nearby foes."
}
{
REFERENCE CHANNEL_THE_FORCE_TO
TEXT_LANGUAGE1 "Channel the Force to heal the teammates around you."
}
{
REFERENCE IMMOBILIZE_OPPONENTS
TEXT_LANGUAGE1 "Immobilize opponents and hold them in place."
}
{
REFERENCE DRAIN_THE_FORCE_POWER
TEXT_LANGUAGE1 "Drain the Force power of a foe into your own."
}
{
REFERENCE UNLEASH_DEADLY_ELECTRICAL
TEXT_LANGUAGE1 "Unleash deadly electrical bolts from your hands."
}
{
REFERENCE BECOME_A_NEARLY_UNSTOPPABLE
TEXT_LANGUAGE1 "Become a nearly unstoppable fighter for a short while."
}
{
REFERENCE THE_FORCE_TO_BOOST_THE
TEXT_LANGUAGE1 "Use the Force to boost the Force power of the teammates around you."
}
{
REFERENCE USE_MORE_POWERFUL_LIGHTSABER
TEXT_LANGUAGE1 "Use more powerful lightsaber styles."
}
{
REFERENCE USE_THE_LIGHTSABER_TO
TEXT_LANGUAGE1 "Use the lightsaber to block incoming attacks."
}
{
REFERENCE THROW_YOUR_LIGHTSABER
TEXT_LANGUAGE1 "Throw your lightsaber at distant foes."
}
