/*
 * Declares the layout choices a client can take: phone, compact or desktop.
 */
namespace JalsaLor.Client.Core.Workspace;

public enum ClientLayout { Phone, Compact, Desktop }
