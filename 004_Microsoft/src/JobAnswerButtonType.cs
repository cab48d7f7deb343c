/*
 * Flags with one bit for each answer button, A to D.
 */
using System;

[Flags]
public enum JobAnswerButtonType
{
	A = 1,
	B = 2,
	C = 4,
	D = 8
}
