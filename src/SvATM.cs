/*
 * Server-side ATM type with no members beyond SvEntity.
 */
using UnityEngine;

public class SvATM : SvEntity {
}
