/*
 * Marker attribute with no members, applied to UserOrganizationRepository.
 */
using System;
using System.Runtime.CompilerServices;

namespace PelsaRix
{
	public class UserRepositoryAttribute : Attribute
	{
	}
}
