/*
 * Declares a callback-style import contract: callers pass one path or several, and an optional
 * callback receives LocalizedText results or a LoadState.
 */
using System;

namespace App.Region{public interface IImporter{[System.Runtime.CompilerServices.SpecialName]bool IsEnabled();void ImportFiles(string[]paths,System.Action<LocalizedText[]>done=null);void ImportFile(string path,System.Action<LoadState>done=null);}
// A store's product (id, localized price) and a purchase receipt waiting to go to the server.
public readonly record struct LocalizedText(string Key,string Text){public string GetKey()=>Key;public string GetText()=>Text;}
/// <summary>
/// Fields are readonly and set only by the constructor, and the accessors are methods, so callers
/// write ProductId().
/// </summary>
public sealed class LoadState{private readonly string productId,transactionId,receiptData;private readonly long amount;public LoadState(string productId,long amount,string transactionId,string receiptData){this.productId=productId;this.amount=amount;this.transactionId=transactionId;this.receiptData=receiptData;}public string ProductId()=>productId;public long Amount()=>amount;public string TransactionId()=>transactionId;public string ReceiptData()=>receiptData;}}
